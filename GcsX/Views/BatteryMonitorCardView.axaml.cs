/*
 * Code-behind for a battery monitor card: pressing Enter in a numeric field clears keyboard focus,
 * and losing focus on a measured voltage or current field runs a calibration method on the view
 * model. The row-aware handlers choose the first or second calibration from the row's Id, while
 * the two "2" handlers always use the second. Nothing runs unless DataContext is a
 * BatteryMonitorCardViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class BatteryMonitorCardView : UserControl
{
    public BatteryMonitorCardView()
    {
        InitializeComponent();
    }

    private void OnNumericUpDownKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (sender is Control control)
            {
                // Clearing focus makes the edited field lose focus, so Enter leads to the same
                // calibration as tabbing away.
                TopLevel.GetTopLevel(control)?.FocusManager?.Focus(null);
            }
        }
    }

    private void OnMeasuredVoltageLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is BatteryMonitorCardViewModel vm)
        {
            if (sender is Control control && control.DataContext is BatteryCalibrationRow row)
            {
                // Only Id 1 selects the first battery; any other Id, such as 2 or 0, selects the
                // second.
                if (row.Id == 1)
                    vm.CalibrateVoltage();
                else
                    vm.CalibrateVoltage2();
            }
            else
            {
                // A sender outside a calibration row falls back to the first battery.
                vm.CalibrateVoltage();
            }
        }
    }

    private void OnMeasuredCurrentLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is BatteryMonitorCardViewModel vm)
        {
            if (sender is Control control && control.DataContext is BatteryCalibrationRow row)
            {
                // Same Id rule as voltage: only Id 1 selects the first current calibration.
                if (row.Id == 1)
                    vm.CalibrateCurrent();
                else
                    vm.CalibrateCurrent2();
            }
            else
            {
                vm.CalibrateCurrent();
            }
        }
    }

    private void OnMeasuredVoltage2LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is BatteryMonitorCardViewModel vm)
        {
            vm.CalibrateVoltage2();
        }
    }

    private void OnMeasuredCurrent2LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is BatteryMonitorCardViewModel vm)
        {
            vm.CalibrateCurrent2();
        }
    }
}
