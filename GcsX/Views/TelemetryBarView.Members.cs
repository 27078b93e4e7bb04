using Avalonia.Controls;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class TelemetryBarView : UserControl
{
    /// <summary>The item order lives in the app configuration, so saving it saves the order.</summary>
    private void SaveLayout()
    {
        if (DataContext is MainViewModel vm)
            vm.SaveAppConfigCommand.Execute(null);
    }
}
