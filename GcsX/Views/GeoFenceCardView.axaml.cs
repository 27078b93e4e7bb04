/*
 * Avalonia user control whose visual content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace GcsX.Views;

public partial class GeoFenceCardView : UserControl
{
    /// <summary>
    /// Builds the markup-defined children; without this call the control shows nothing.
    /// </summary>
    public GeoFenceCardView() =>
        InitializeComponent();
}
