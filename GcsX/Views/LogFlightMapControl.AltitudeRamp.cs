/*
 * Defines one five-color ramp for the map control, running from blue through cyan, green and
 * yellow to red.
 */
using Avalonia.Controls;
using Mapsui.Styles;

namespace GcsX.Views;

public partial class LogFlightMapControl : UserControl
{
    /// <summary>
    /// Static, so every control instance shares this array; its valid indexes are 0 to 4.
    /// </summary>
    private static readonly Color[] AltitudeRamp =
    {
        MapColor.Parse("#2C7BE5"),
        MapColor.Parse("#00E5FF"),
        MapColor.Parse("#33C481"),
        MapColor.Parse("#FFD166"),
        MapColor.Parse("#FF4F5E"),
    };
}
