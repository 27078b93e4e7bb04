/*
 * User control code-behind that loads its markup, then marks a startup timeline point.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;

namespace GcsX.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView()
    {
        InitializeComponent();
        // Placed after InitializeComponent, so the mark is recorded once the markup has loaded.
        GcsX.Utils.StartupTimeline.Mark("      sub: ConnectionView");
    }


}
