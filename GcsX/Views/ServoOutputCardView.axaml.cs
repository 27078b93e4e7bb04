/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace GcsX.Views;

public partial class ServoOutputCardView : UserControl
{
    public ServoOutputCardView()
    {
        // Must run before named child controls are used.
        InitializeComponent();
    }
}
