using Avalonia.Controls;

namespace GcsX.Views;

public partial class GimbalCardView : UserControl
{
    public GimbalCardView()
    {
        // Loads the XAML, whose compiled bindings expect a GimbalCardViewModel DataContext.
        InitializeComponent();
    }
}
