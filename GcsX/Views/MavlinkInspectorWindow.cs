/*
 * Builds a MAVLink inspector window entirely in code, with every control bound by property name to
 * the window's DataContext, so no control holds state of its own. The toolbar, the message grid
 * and the field list all read from the same view model. Picking a grid row writes SelectedMessage
 * back, and the view model's SelectedFields then fills the right-hand list. Brushes come from
 * resource observables rather than fixed colours. Closing the window disposes the view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GcsX.Controls;
using GcsX.ViewModels;

namespace GcsX.Views;

/// <summary>
/// MAVLink inspector window, built in code: the message types seen on the link (one row per
/// message id, system and component, with count, rate and payload size) on the left, the fields
/// of the selected message on the right, and Pause / Clear on top. DataContext is a
/// <see cref="MavlinkInspectorViewModel"/>, which the window disposes when it closes.
/// </summary>
public class MavlinkInspectorWindow : Window
{
    public MavlinkInspectorWindow()
    {
        Title = "MAVLink Inspector";
        Width = 900;
        Height = 600;
        MinWidth = 600;
        MinHeight = 360;
        // Binding to the resource observable keeps the brush in step with later resource changes
        // instead of reading it once.
        BindResource(this, BackgroundProperty, "SurfaceDeepBrush");
        BindResource(this, ForegroundProperty, "TextPrimaryBrush");

        // The button has no fixed content; its label comes from PauseButtonText, so one button
        // shows both the paused and running states.
        var pause = new Button { Padding = new Thickness(12, 4), Margin = new Thickness(0, 0, 8, 0) };
        pause.Bind(ContentControl.ContentProperty, new Binding(nameof(MavlinkInspectorViewModel.PauseButtonText)));
        pause.Bind(Button.CommandProperty, new Binding(nameof(MavlinkInspectorViewModel.TogglePauseCommand)));
        var clear = new Button { Content = "🗑 Clear", Padding = new Thickness(12, 4), Margin = new Thickness(0, 0, 12, 0) };
        clear.Bind(Button.CommandProperty, new Binding(nameof(MavlinkInspectorViewModel.ClearCommand)));
        var summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        summary.Bind(TextBlock.TextProperty, new Binding(nameof(MavlinkInspectorViewModel.SummaryText)));
        BindResource(summary, TextBlock.ForegroundProperty, "TextMutedBrush");
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        toolbar.Children.Add(pause);
        toolbar.Children.Add(clear);
        toolbar.Children.Add(summary);

        // Columns are added by hand because AutoGenerateColumns is off. Single selection keeps
        // exactly one message driving the detail pane.
        var messages = new GcsDataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
        };
        messages.Columns.Add(new DataGridTextColumn { Header = "Message", Binding = new Binding(nameof(MavlinkMessageRowViewModel.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        messages.Columns.Add(new DataGridTextColumn { Header = "ID", Binding = new Binding(nameof(MavlinkMessageRowViewModel.MsgId)), Width = new DataGridLength(50) });
        messages.Columns.Add(new DataGridTextColumn { Header = "Sys:Comp", Binding = new Binding(nameof(MavlinkMessageRowViewModel.Source)), Width = new DataGridLength(75) });
        // The "0" format shows the rate as a whole number, so 9.6 Hz appears as 10.
        messages.Columns.Add(new DataGridTextColumn { Header = "Hz", Binding = new Binding(nameof(MavlinkMessageRowViewModel.Hz)) { StringFormat = "0" }, Width = new DataGridLength(45) });
        messages.Columns.Add(new DataGridTextColumn { Header = "Count", Binding = new Binding(nameof(MavlinkMessageRowViewModel.Count)), Width = new DataGridLength(70) });
        messages.Columns.Add(new DataGridTextColumn { Header = "Bytes", Binding = new Binding(nameof(MavlinkMessageRowViewModel.PayloadLength)), Width = new DataGridLength(50) });
        messages.Bind(DataGrid.ItemsSourceProperty, new Binding(nameof(MavlinkInspectorViewModel.Messages)));
        // TwoWay lets a click in the grid reach SelectedMessage, and lets a selection made by the
        // view model show up in the grid.
        messages.Bind(DataGrid.SelectedItemProperty, new Binding(nameof(MavlinkInspectorViewModel.SelectedMessage)) { Mode = BindingMode.TwoWay });

        var fields = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MavlinkFieldViewModel>((_, _) =>
            {
                // The name column is fixed at 160 pixels and the value takes the remaining width,
                // wrapping long values rather than widening the row.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("160,*"), Margin = new Thickness(0, 1) };
                var name = new TextBlock { FontSize = 12 };
                name.Bind(TextBlock.TextProperty, new Binding(nameof(MavlinkFieldViewModel.Name)));
                BindResource(name, TextBlock.ForegroundProperty, "TextSecondaryBrush");
                // A selectable block lets the user copy a field value. The fonts are tried in
                // order, ending with the generic monospace family.
                var value = new SelectableTextBlock { FontSize = 12, FontFamily = new FontFamily("Consolas, Courier New, monospace"), TextWrapping = TextWrapping.Wrap };
                value.Bind(TextBlock.TextProperty, new Binding(nameof(MavlinkFieldViewModel.Value)));
                Grid.SetColumn(value, 1);
                row.Children.Add(name);
                row.Children.Add(value);
                return row;
            }),
        };
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(MavlinkInspectorViewModel.SelectedFields)));
        var fieldsHeader = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 8) };
        // When no message is selected, the path yields null and TargetNullValue shows the prompt
        // in place of a name.
        fieldsHeader.Bind(TextBlock.TextProperty, new Binding($"{nameof(MavlinkInspectorViewModel.SelectedMessage)}?.{nameof(MavlinkMessageRowViewModel.Name)}") { TargetNullValue = "Select a message" });
        var fieldsPanel = new DockPanel();
        DockPanel.SetDock(fieldsHeader, Dock.Top);
        fieldsPanel.Children.Add(fieldsHeader);
        // As the last child of the DockPanel, the scroller fills the space under the header, so
        // only the field list scrolls.
        fieldsPanel.Children.Add(new ScrollViewer { Content = fields });
        var fieldsBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(10, 0, 0, 0),
            Child = fieldsPanel,
        };
        BindResource(fieldsBorder, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(fieldsBorder, Border.BorderBrushProperty, "PanelBorderBrush");

        // The star sizes split the width 1.3 to 1; in a 900 pixel window (876 after margins) the
        // grid gets about 495 pixels and the fields about 381.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("1.3*,*") };
        Grid.SetColumn(fieldsBorder, 1);
        body.Children.Add(messages);
        body.Children.Add(fieldsBorder);

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        // Added last, the body fills whatever the docked toolbar leaves.
        root.Children.Add(body);
        Content = root;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The view model listens to every packet on the link until it is disposed.
        (DataContext as IDisposable)?.Dispose();
        // Disposal runs before the base close handling. A DataContext that is not IDisposable is
        // skipped without error.
        base.OnClosed(e);
    }

    /// <summary>
    /// Each call creates a binding owned by the target control, so BindResource is used once per
    /// property.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
