/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace GcsX.Views;

public partial class FailsafeView : UserControl
{
    public FailsafeView()
    {
        InitializeComponent();
    }
}
