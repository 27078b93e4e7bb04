using Avalonia.Controls;
using Avalonia.Layout;
using GcsX.ViewModels;

namespace GcsX.Views;

/// <summary>
/// The item panel, item cell and per-kind status views the bar's builders ask for, and the layout
/// save after a drag reorders the items.
/// </summary>
public partial class TelemetryBarView : UserControl
{
    private static Panel CreateStatusItemsPanel() => new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 12 };

    private Control CreateStatusItemCell() => BuildTelemetryItem();

    private static Control BuildModeStatusView() => BuildFlightModePanel();
    private static Control BuildRollStatusView() => BuildRollPanel();
    private static Control BuildPitchStatusView() => BuildPitchPanel();
    private static Control BuildYawStatusView() => (Control)XamlClosure_27.Build_6(null!);
    private static Control BuildVolt1StatusView() => (Control)XamlClosure_27.Build_7(null!);
    private static Control BuildVolt2StatusView() => (Control)XamlClosure_27.Build_8(null!);
    private static Control BuildAltitudeStatusView() => (Control)XamlClosure_27.Build_9(null!);
    private static Control BuildGps1StatusView() => (Control)BuildGps1Panel();
    private static Control BuildGps2StatusView() => (Control)BuildGps2Panel();
    private static Control BuildSeparatorStatusView() => (Control)BuildSpacerLine();
    private static Control BuildRcStatusView() => BuildRcChannelsPanel();
    private static Control BuildOutStatusView() => BuildServoOutputPanel();

    /// <summary>The item order lives in the app configuration, so saving it saves the order.</summary>
    private void SaveLayout()
    {
        if (DataContext is MainViewModel vm)
            vm.SaveAppConfigCommand.Execute(null);
    }
}
