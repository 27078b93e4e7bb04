/*
 * Constructs the frame type user control and initializes its components on creation.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class FrameTypeView : UserControl
{
    public FrameTypeView() => InitializeComponent();
}
