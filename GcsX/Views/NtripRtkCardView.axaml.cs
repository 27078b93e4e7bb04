using Avalonia.Controls;

namespace GcsX.Views;

public partial class NtripRtkCardView : UserControl
{
    /// <summary>
    /// Markup is compiled with x:DataType NtripRtkCardViewModel; DataContext must be that type.
    /// </summary>
    public NtripRtkCardView()
    {
        InitializeComponent();
    }
}
