using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;

namespace GcsX.Views;

public partial class CompassMotCardView : UserControl
{
    /// <summary>
    /// Code-behind for the CompassMot card; all state comes from CompassMotCardViewModel bindings.
    /// </summary>
    public CompassMotCardView()
    {
        // Loads the compiled-binding XAML; bindings resolve against CompassMotCardViewModel.
        InitializeComponent();
    }
}
