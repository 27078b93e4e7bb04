/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class EscCalibView : UserControl
{
    public EscCalibView()
    {
        // Builds the XAML-declared controls; this must run before any of them are used.
        InitializeComponent();
    }
}
