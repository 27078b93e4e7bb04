/*
 * Sets up MainView. The constructor loads the XAML, creates the dialog, layout, map and log
 * controllers, and then calls InitializeMembers. Each controller gets delegates that look up
 * controls when they are invoked rather than holding control references. BuildItemRow builds a
 * three-column row in code that binds name, value, tooltip and a delete button to one item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Loading first means the XAML-defined tree exists before InitializeMembers runs and
        // before any controller delegate is called.
        AvaloniaXamlLoader.Load(this);
        _dialogController = new DialogController(GetTopLevel);
        _layoutController = new LayoutController(FindBodyControl);
        // The public property and the private field hold the same instance. The ! only silences
        // nullable warnings, so a null lookup still reaches the controller.
        MapController = _mapController = new MapController(() => GetActiveMapControl()!, GetAutoCenterDroneChecked, name => GetHostTab(name)!);
        _logController = new LogController(name => FindBodyControl(name)!, () => GetActiveMap()!);
        InitializeMembers();
    }

    private static Control BuildItemRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Height = 26,
        };
        row.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        var nameText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The resource observable updates the brush if the resource changes later, which a
        // one-time lookup would not.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));
        row.Children.Add(nameText);

        var valueText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,monospace"),
            MinWidth = 64,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(valueText, 1);
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("TextSecondaryBrush"));
        row.Children.Add(valueText);

        var deleteButton = new Button
        {
            Content = "삭제",
            FontSize = 10,
            Height = 22,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(0xCCFF4F5E),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
        };
        Grid.SetColumn(deleteButton, 2);
        // The negated binding disables deletion while the item's IsLocked is true.
        deleteButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsLocked"));
        // The row's DataContext is the item, so the command is taken from the enclosing
        // ItemsControl's DataContext.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // An empty binding passes the row's item itself as the command parameter.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(deleteButton);

        return row;
    }
}
