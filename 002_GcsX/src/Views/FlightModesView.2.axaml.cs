using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class FlightModesView : UserControl
{
    public FlightModesView()
    {
        InitializeComponent();
        // Set after loading so markup bindings resolve against this view model.
        DataContext = new GcsX.ViewModels.FlightModesViewModel();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
