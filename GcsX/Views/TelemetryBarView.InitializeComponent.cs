/*
 * Builds the telemetry bar in code: PWM and alert styles, a bordered bar whose context menu
 * toggles each status item's visibility, a wrapping items control bound to StatusItems with
 * pointer handlers for dragging, then alert and external-control lines.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using GcsX.Controls;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class TelemetryBarView : UserControl
{
    /// <summary>
    /// Toggle items fall back to checked when their binding path cannot resolve.
    /// </summary>
    private void InitializeComponent()
    {
        UseLayoutRounding = true;

        Styles.Add(new Style(x => x.OfType<PwmProgressBar>().Class("pwm-cell"))
        {
            Setters =
            {
                new Setter(PwmProgressBar.MinimumProperty, 1000d),
                new Setter(PwmProgressBar.MaximumProperty, 2000d),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt2Brush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PanelBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Layoutable.WidthProperty, 33d),
                new Setter(Layoutable.HeightProperty, 19d),
            }
        });
        Styles.Add(new Style(x => x.OfType<PwmProgressBar>().Class("pwm-rc"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
            }
        });
        Styles.Add(new Style(x => x.OfType<PwmProgressBar>().Class("pwm-out"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFD166)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("pwm-group"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PanelBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Border.PaddingProperty, new Thickness(3, 1, 3, 1)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pwm-group-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDimBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 2, 0)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("active-alert"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentAmberFg")),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("active-alert").Class("critical"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerFg")),
            }
        });

        var bar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
        };
        bar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush"));
        bar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("PanelBorderBrush"));

        MenuItem Toggle(string header, string path)
        {
            var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox };
            item.Bind(MenuItem.IsCheckedProperty,
                new ReflectionBinding(path) { Mode = BindingMode.TwoWay, FallbackValue = true });
            return item;
        }

        var resetLayout = new MenuItem { Header = "Reset Layout" };
        resetLayout.Bind(MenuItem.CommandProperty, new ReflectionBinding("ResetStatusItemsCommand"));

        bar.ContextMenu = new ContextMenu
        {
            Items =
            {
                Toggle("Flight Mode", "ModeStatus.IsVisible"),
                new MenuItem
                {
                    Header = "Attitude (RPY)",
                    Items =
                    {
                        Toggle("Roll", "RollStatus.IsVisible"),
                        Toggle("Pitch", "PitchStatus.IsVisible"),
                        Toggle("Yaw", "YawStatus.IsVisible"),
                    }
                },
                new MenuItem
                {
                    Header = "Voltage",
                    Items =
                    {
                        Toggle("Volt 1", "Volt1Status.IsVisible"),
                        Toggle("Volt 2", "Volt2Status.IsVisible"),
                    }
                },
                Toggle("Altitude", "AltitudeStatus.IsVisible"),
                new MenuItem
                {
                    Header = "GPS",
                    Items =
                    {
                        Toggle("GPS 1", "Gps1Status.IsVisible"),
                        Toggle("GPS 2", "Gps2Status.IsVisible"),
                    }
                },
                new Separator(),
                Toggle("RC Input", "RcStatus.IsVisible"),
                Toggle("Servo Output", "OutStatus.IsVisible"),
                new Separator(),
                resetLayout,
            }
        };

        var items = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateStatusItemsPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTelemetryItem()),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("StatusItems"));
        items.AddHandler(PointerMovedEvent, OnTelemetryItemPointerMoved,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        items.AddHandler(PointerReleasedEvent, OnTelemetryItemPointerReleased,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The constructor looks the items control up by name, as in the other code-built views.
        var nameScope = new NameScope();
        nameScope.Register("ItemsControl", items);
        NameScope.SetNameScope(this, nameScope);

        var activeAlert = new TextBlock { Classes = { "active-alert" } };
        activeAlert.BindClass("critical", new ReflectionBinding("IsActiveAlertCritical"), null);
        activeAlert.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveAlertText") { StringFormat = "⚠ {0}" });
        activeAlert.Bind(IsVisibleProperty, new ReflectionBinding("ActiveAlertText") { Converter = ObjectConverters.IsNotNull });

        var externalControl = new TextBlock { Text = "🔌 외부 제어 켜짐", FontSize = 11 };
        externalControl.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        externalControl.Bind(IsVisibleProperty, new ReflectionBinding("IsControlPipeRunning"));

        bar.Child = new StackPanel
        {
            Spacing = 8,
            Children = { items, activeAlert, externalControl }
        };

        Content = bar;
    }

    /// <summary>
    /// Items wrap left to right; the separator item's full-width line (BuildSpacerLine) breaks
    /// the bar into the upper and lower rows that the drag handlers tell apart.
    /// </summary>
    private static Panel CreateStatusItemsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    private const string CellDragMime = "x-gcsx/status-cell";

    private string? _cellMaybeId, _cellDragId;
    private Point     _cellPressPt;
    private IPointer? _cellPointer;
}
