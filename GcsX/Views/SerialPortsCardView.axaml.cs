/*
 * Code-behind for an Avalonia user control whose layout comes from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class SerialPortsCardView : UserControl
{
    /// <summary>
    /// Without InitializeComponent the XAML never loads and the control stays empty.
    /// </summary>
    public SerialPortsCardView() { InitializeComponent(); }
}
