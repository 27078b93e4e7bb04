/*
 * Code-behind for an Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace GcsX.Views;

public partial class FrameTypeView : UserControl
{
    public FrameTypeView()
    {
        // Builds the control tree from the paired XAML, so named child controls exist only after
        // this call.
        InitializeComponent();
    }
}
