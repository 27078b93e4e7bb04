/*
 * Builds this user control's content by loading its matching XAML markup through Avalonia's
 * runtime loader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class FlightModesView : UserControl
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
