using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GcsX.ViewModels;

namespace GcsX.Views;

/// <summary>
/// Code-behind for the PID Tuning card view.
/// Forwards GotFocus events from the card or any descendant control whose Tag is a string
/// to the ViewModel's SelectPropertyCommand, passing that Tag as the property name.
/// </summary>
public partial class PidTuningCardView : UserControl
{
    public PidTuningCardView()
    {
        InitializeComponent();
        // Direct catches focus on the card itself and Bubble catches focus raised by descendants,
        // so one handler serves every field. Handled events from descendants are still skipped.
        AddHandler(InputElement.GotFocusEvent, OnControlGotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnControlGotFocus(object? sender, RoutedEventArgs e)
    {
        // Focus on untagged controls or under another DataContext is ignored.
        if (e.Source is Control control && control.Tag is string propertyName && DataContext is PidTuningCardViewModel vm)
        {
            vm.SelectPropertyCommand.Execute(propertyName);
        }
    }
}
