/*
 * Constructs the failsafe view, populating it from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class FailsafeView : UserControl
{
    public FailsafeView()
    {
        // Without this call the control shows none of its markup-defined content.
        AvaloniaXamlLoader.Load(this);
    }
}
