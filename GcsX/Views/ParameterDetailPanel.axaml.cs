/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace GcsX.Views;

public partial class ParameterDetailPanel : UserControl
{
    /// <summary>
    /// InitializeComponent builds the visual tree from the paired XAML.
    /// </summary>
    public ParameterDetailPanel() => InitializeComponent();
}
