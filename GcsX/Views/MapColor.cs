using Mapsui.Styles;
using System;
using System.Globalization;

namespace GcsX.Views
{
    public static class MapColor
    {
        /// <summary>
        /// Faster than Mapsui Color.FromString for "#RRGGBB" strings.
        /// Falls back to Mapsui for anything else (e.g. named colors).
        /// </summary>
        public static Color Parse(string value)
        {
            // Only the exact 7-character "#RRGGBB" form takes the fast path; alpha is always 255.
            // Example: "#FF8000" gives 255, 128, 0.
            if (value.Length == 7
                && value[0] == '#'
                && int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            {
                return new Color((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF, 255);
            }

            // Anything else, including named colors and other lengths, goes to Mapsui's parser.
            return Color.FromString(value);
        }
    }
}
