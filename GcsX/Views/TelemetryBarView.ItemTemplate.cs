/*
 * Builds the view for each telemetry bar item and lets Escape cancel a drag. When the view is
 * attached, it listens to its top-level's KeyDown, and Escape resets DragManager while a drag is
 * active. BuildTelemetryItem makes a Border bound to the item's view model for cursor, visibility,
 * tag and margin. The Border holds a context menu and a ContentControl that picks a panel by the
 * item's view-model type. Menu commands and check states bind through CreateParentContextBinding
 * to the DataContext of the enclosing UserControl, not the item.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using GcsX.Utils;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class TelemetryBarView : UserControl
{
    private ItemsControl? _itemsControl;

    public TelemetryBarView()
    {
        InitializeComponent();
        StartupTimeline.Mark("      sub: TelemetryBarView");
        // FindControl resolves names from the loaded XAML, so it must run after
        // InitializeComponent; it gives null when no control has that name.
        _itemsControl = this.FindControl<ItemsControl>("ItemsControl");
        // The layout (order and hidden items) is persisted by MainViewModel whenever StatusItems
        // or an item's IsVisible changes.
        AttachedToVisualTree += TelemetryBarView_AttachedToVisualTree;
    }

    /// <summary>
    /// Hooking the top-level rather than this control lets Escape work wherever keyboard focus is;
    /// with no top-level, nothing is hooked.
    /// </summary>
    private void TelemetryBarView_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        var topLevel = TopLevel. GetTopLevel(this);
        if (topLevel != null)
        {
            topLevel. KeyDown += HandleEscKeyPress;
        }
    }

    /// <summary>
    /// Escape is marked handled only while a drag is in progress, so otherwise the key still
    /// reaches other handlers.
    /// </summary>
    private void HandleEscKeyPress(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DragManager.DraggedItem != null)
        {
            DragManager.Reset();
            e.Handled = true;
        }
    }

    private Control BuildTelemetryItem()
    {
        // A transparent brush, unlike a null background, makes the whole border area hit-testable
        // for pointer presses.
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        // DragCursor names a standard cursor ("Hand", "Arrow").
        border.Bind(InputElement.CursorProperty, new ReflectionBinding("DragCursor")
        {
            Converter = new FuncValueConverter<string?, Cursor?>(name =>
                Enum.TryParse<StandardCursorType>(name, out var type) ? new Cursor(type) : null)
        });
        // Direct plus Bubble lets presses on child content reach this handler too, unless a child
        // has already marked them handled, since handledEventsToo is false.
        border.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(OnTelemetryItemPointerPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        border.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsVisible"));
        // An empty-path binding puts the item view model itself into Tag, so it can be read back
        // from the border.
        border.Bind(Control.TagProperty, new ReflectionBinding());
        border.Bind(Layoutable.MarginProperty, new ReflectionBinding("ItemMargin"));
        border.Styles.Add(new Style(x => x.OfType<Border>())
        {
            Setters = { new Setter(Control.ContextMenuProperty, null) }
        });

        var menu = new ContextMenu();
        border.ContextMenu = menu;

        var hideItem = new MenuItem { Header = "Hide" };
        // The command lives on the parent view model, while the parameter is this item, so one
        // command serves every item.
        hideItem.Bind(MenuItem.CommandProperty, CreateParentContextBinding("HideStatusItemCommand"));
        hideItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        menu.Items.Add(hideItem);

        menu.Items.Add(new Separator());

        var statusMenu = new MenuItem { Header = "Status" };
        // Each toggle's string names a property on the parent DataContext, e.g. "RollStatus" binds
        // to DataContext.RollStatus.IsVisible.
        statusMenu.Items.Add(CreateVisibilityToggle("Flight Mode", "ModeStatus"));

        var attitudeMenu = new MenuItem { Header = "Attitude (RPY)" };
        attitudeMenu.Items.Add(CreateVisibilityToggle("Roll", "RollStatus"));
        attitudeMenu.Items.Add(CreateVisibilityToggle("Pitch", "PitchStatus"));
        attitudeMenu.Items.Add(CreateVisibilityToggle("Yaw", "YawStatus"));
        statusMenu.Items.Add(attitudeMenu);

        var voltageMenu = new MenuItem { Header = "Voltage" };
        voltageMenu.Items.Add(CreateVisibilityToggle("Volt 1", "Volt1Status"));
        voltageMenu.Items.Add(CreateVisibilityToggle("Volt 2", "Volt2Status"));
        statusMenu.Items.Add(voltageMenu);

        statusMenu.Items.Add(CreateVisibilityToggle("Altitude", "AltitudeStatus"));

        var gpsMenu = new MenuItem { Header = "GPS" };
        gpsMenu.Items.Add(CreateVisibilityToggle("GPS 1", "Gps1Status"));
        gpsMenu.Items.Add(CreateVisibilityToggle("GPS 2", "Gps2Status"));
        statusMenu.Items.Add(gpsMenu);

        statusMenu.Items.Add(new Separator());
        statusMenu.Items.Add(CreateVisibilityToggle("RC Input", "RcStatus"));
        statusMenu.Items.Add(CreateVisibilityToggle("Servo Output", "OutStatus"));
        menu.Items.Add(statusMenu);

        menu.Items.Add(new Separator());

        var resetItem = new MenuItem { Header = "Reset Layout" };
        resetItem.Bind(MenuItem.CommandProperty, CreateParentContextBinding("ResetStatusItemsCommand"));
        menu.Items.Add(resetItem);

        var content = new ContentControl();
        // Content is the item view model, and its runtime type selects one of the templates below.
        content.Bind(ContentControl.ContentProperty, new ReflectionBinding());
        // Templates are matched in order, so an item type not listed here gets no specific view.
        // The ReadoutTemplates builders do not use their service provider.
        content.DataTemplates.Add(new FuncDataTemplate<ModeStatusItemViewModel>((_, _) => BuildFlightModePanel()));
        content.DataTemplates.Add(new FuncDataTemplate<RollStatusItemViewModel>((_, _) => BuildRollPanel()));
        content.DataTemplates.Add(new FuncDataTemplate<PitchStatusItemViewModel>((_, _) => BuildPitchPanel()));
        // The service provider argument is passed as null!.
        content.DataTemplates.Add(new FuncDataTemplate<YawStatusItemViewModel>((_, _) => (Control)ReadoutTemplates.BuildYawPanel(null!)));
        content.DataTemplates.Add(new FuncDataTemplate<Volt1StatusItemViewModel>((_, _) => (Control)ReadoutTemplates.BuildVolt1Panel(null!)));
        content.DataTemplates.Add(new FuncDataTemplate<Volt2StatusItemViewModel>((_, _) => (Control)ReadoutTemplates.BuildVolt2Panel(null!)));
        content.DataTemplates.Add(new FuncDataTemplate<AltitudeStatusItemViewModel>((_, _) => (Control)ReadoutTemplates.BuildAltitudePanel(null!)));
        content.DataTemplates.Add(new FuncDataTemplate<Gps1StatusItemViewModel>((_, _) => (Control)BuildGps1Panel()));
        content.DataTemplates.Add(new FuncDataTemplate<Gps2StatusItemViewModel>((_, _) => (Control)BuildGps2Panel()));
        content.DataTemplates.Add(new FuncDataTemplate<SeparatorStatusItemViewModel>((_, _) => (Control)BuildSpacerLine()));
        content.DataTemplates.Add(new FuncDataTemplate<RcStatusItemViewModel>((_, _) => BuildRcChannelsPanel()));
        content.DataTemplates.Add(new FuncDataTemplate<OutStatusItemViewModel>((_, _) => BuildServoOutputPanel()));
        border.Child = content;

        return border;
    }

    private static MenuItem CreateVisibilityToggle(string header, string statusName)
    {
        var item = new MenuItem
        {
            Header = header,
            ToggleType = MenuItemToggleType.CheckBox
        };
        // Two-way, so ticking the menu entry writes IsVisible back on the named status item.
        var binding = CreateParentContextBinding(statusName + ".IsVisible");
        binding.Mode = BindingMode.TwoWay;
        // When the path cannot be resolved, the check state falls back to the value "True".
        binding.FallbackValue = "True";
        item.Bind(MenuItem.IsCheckedProperty, binding);
        return item;
    }

    private static ReflectionBinding CreateParentContextBinding(string path)
    {
        // "DataContext." is prefixed because the path is resolved on the nearest UserControl
        // ancestor in the logical tree, e.g. "HideStatusItemCommand" becomes that ancestor's
        // DataContext.HideStatusItemCommand.
        return new ReflectionBinding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical
            }
        };
    }
}
