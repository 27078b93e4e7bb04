/*
 * Converts a latitude/longitude to a grid code and back. Encode wraps longitude into [-180, 180),
 * clamps latitude, then takes five latitude/longitude digit pairs from the 20-symbol alphabet,
 * each pair picking a cell twenty times smaller per side. Decode checks the text, walks the same
 * pairs to narrow a bounding box, and returns that box's centre.
 */
using System;
using System.Text;

namespace GcsX.Utils
{
    public static class PlusCode
    {
        private const string Alphabet = "23456789CFGHJMPQRVWX";

        public static string Encode(double latitude, double longitude)
        {
            // Longitude wraps instead of clamping, so 190 becomes -170.
            latitude = Math.Clamp(latitude, -90, 90);
            longitude %= 360;
            if (longitude < -180) longitude += 360;
            else if (longitude >= 180) longitude -= 360;

            // Keeps the north pole in the last row: lat 180 would give a first index of 9, which
            // Decode rejects.
            if (latitude == 90) latitude = 89.9999999;
            if (longitude == 180) longitude = 179.9999999;

            var lat = latitude + 90;
            var lng = longitude + 180;
            var code = new StringBuilder();

            double areaInDegrees = 20;
            double gridSizeInDegrees = 20;

            for (int i = 0; i < 5; i++)
            {
                // Cell sizes per pair are 20°, 1°, 0.05°, 0.0025° and 0.000125°; for example,
                // latitude 0 gives lat 90 and a first index of 4.
                var latIndex = (int)Math.Floor(lat / areaInDegrees);
                var lngIndex = (int)Math.Floor(lng / gridSizeInDegrees);

                code.Append(Alphabet[latIndex]);
                code.Append(Alphabet[lngIndex]);

                lat -= latIndex * areaInDegrees;
                lng -= lngIndex * gridSizeInDegrees;

                areaInDegrees /= 20;
                gridSizeInDegrees /= 20;
            }

            // The ten digits become eight digits, '+', then two more.
            code.Insert(8, "+");

            return code.ToString();
        }

        public static (double latitude, double longitude)? Decode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;

            code = code.Trim().ToUpper();

            var separatorIndex = code.IndexOf('+');
            if (separatorIndex >= 0 && code.IndexOf('+', separatorIndex + 1) >= 0) return null;

            var prefix = separatorIndex >= 0 ? code.Substring(0, separatorIndex) : code;
            var suffix = separatorIndex >= 0 ? code.Substring(separatorIndex + 1) : string.Empty;

            if (prefix.Length + suffix.Length < 8) return null;
            if (suffix.IndexOf('0') >= 0) return null;

            // Zero padding is allowed only as a pair-aligned trailing run in an eight-character
            // prefix with nothing after '+'. The padding is dropped, which leaves a shorter,
            // coarser code.
            var zeroIndex = prefix.IndexOf('0');
            if (zeroIndex >= 0)
            {
                if (separatorIndex < 0 || prefix.Length != 8 || suffix.Length > 0) return null;
                if (zeroIndex < 2 || zeroIndex > 6 || zeroIndex % 2 != 0) return null;

                for (var i = zeroIndex; i < prefix.Length; i++)
                    if (prefix[i] != '0') return null;

                prefix = prefix.Substring(0, zeroIndex);
            }

            var clean = prefix + suffix;

            double latLo = -90, latHi = 90;
            double lngLo = -180, lngHi = 180;
            double area = 20, grid = 20;

            for (var i = 0; i < clean.Length; i += 2)
            {
                // An odd trailing character is ignored.
                if (i + 1 >= clean.Length) break;

                var li = Alphabet.IndexOf(clean[i]);
                var ni = Alphabet.IndexOf(clean[i + 1]);
                if (li < 0 || ni < 0) return null;
                // The first pair must stay inside 180° of latitude and 360° of longitude.
                if (i == 0 && (li * area >= 180 || ni * grid >= 360)) return null;

                var newLat = latLo + li * area;
                var newLng = lngLo + ni * grid;
                latLo = newLat; latHi = newLat + area;
                lngLo = newLng; lngHi = newLng + grid;

                area /= 20;
                grid /= 20;
            }

            // Returns the centre of the last cell, so precision follows the code length.
            double lat = (latLo + latHi) / 2;
            double lng = (lngLo + lngHi) / 2;
            return (lat, lng);
        }
    }
}
