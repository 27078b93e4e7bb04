/*
 * Builds the whole visual tree in code and keeps the named elements in fields and a name scope.
 * Panel visibility follows the DataContext. The layer buttons, altitude legend and scrubber show
 * when HasFlightPath is true, and the no-GPS notice shows when it is false. The bottom strip and
 * its splitter show when HasScrubState is true. The slider raises OnScrub, each splitter raises
 * its DragCompleted handler, and static factories build the repeated buttons, legend labels and
 * readouts.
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
using GcsX.Controls;
using GcsX.Utils;
using GcsX.ViewModels;
using Mapsui.UI.Avalonia;

namespace GcsX.Views;

/// <summary>Flight-log map with layer buttons, an altitude legend and a time scrubber, above a
/// resizable bottom strip: a roll/pitch/yaw/speed/climb HUD on the left, telemetry readouts and
/// RC sticks in the middle, and the log's messages on the right.</summary>
public partial class LogFlightMapControl : UserControl
{
    #nullable disable

    /// <summary>
    /// Assigned only in InitializeComponent; null until it runs.
    /// </summary>
    internal Grid LayoutRoot;
    /// <summary>
    /// Each field holds the element that InitializeComponent registers under the same name, so the
    /// other methods of this partial class can reach it.
    /// </summary>
    internal MapControl Map;
    internal Button StreetBtn;
    internal Button SatelliteBtn;
    internal Button HybridBtn;
    internal TextBlock AltLegendMax;
    internal TextBlock AltLegendMin;
    /// <summary>
    /// The range is fixed at 0 to 1, and every value change raises OnScrub.
    /// </summary>
    internal Slider TimeScrub;
    internal TextBlock ScrubReadout;
    /// <summary>
    /// The splitter sits in the Auto row between the map and the strip, and resizes both of those
    /// rows.
    /// </summary>
    internal GridSplitter StripSplitter;
    internal Border StripBorder;
    internal Grid StripGrid;
    internal GridSplitter MessageSplitter;
    internal Border MessageBorder;

    /// <summary>
    /// Builds the whole tree in code and registers each named element in one name scope, which is
    /// attached and completed only after every child exists. Bindings resolve against the inherited
    /// DataContext: HasGpsTrack, ShowStrip and the readout paths.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Register<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("readout-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 9d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush")),
                new Setter(Layoutable.HeightProperty, 12d),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("readout-value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("Consolas,monospace")),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                new Setter(Layoutable.WidthProperty, 90d),
                new Setter(Layoutable.HeightProperty, 15d),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });

        LayoutRoot = Register(new Grid(), "LayoutRoot");
        LayoutRoot.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 140 });
        LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        LayoutRoot.RowDefinitions.Add(new RowDefinition(LogFlightStripLayout.DefaultHeight, GridUnitType.Pixel) { MinHeight = LogFlightStripLayout.MinHeight, MaxHeight = LogFlightStripLayout.MaxHeight });
        Content = LayoutRoot;

        // Map area
        var mapArea = new Grid();
        Grid.SetRow(mapArea, 0);
        LayoutRoot.Children.Add(mapArea);

        Map = Register(new MapControl(), "Map");
        mapArea.Children.Add(Map);

        var layerPanel = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(10),
            ZIndex = 10,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
        };
        layerPanel.Bind(Visual.IsVisibleProperty, new Binding("HasFlightPath"));
        BindResource(layerPanel, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(layerPanel, Border.BorderBrushProperty, "PanelBorderBrush");

        var layerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        StreetBtn = Register(CreateToolButton("Street", "TextSecondaryBrush", OnStreetClick), "StreetBtn");
        SatelliteBtn = Register(CreateToolButton("Satellite", "TextSecondaryBrush", OnSatelliteClick), "SatelliteBtn");
        HybridBtn = Register(CreateToolButton("Hybrid", "TextSecondaryBrush", OnHybridClick), "HybridBtn");
        var separator = new Border { Width = 1, Margin = new Thickness(4) };
        BindResource(separator, Border.BackgroundProperty, "PanelBorderBrush");
        var kmlButton = CreateToolButton("KML", "AccentGreenFg", OnExportKmlClick);
        ToolTip.SetTip(kmlButton, "비행 경로를 KML로 내보내기 (Google Earth)");
        var gpxButton = CreateToolButton("GPX", "AccentGreenFg", OnExportGpxClick);
        ToolTip.SetTip(gpxButton, "비행 경로를 GPX로 내보내기 (GIS/GPS 도구)");
        layerButtons.Children.Add(StreetBtn);
        layerButtons.Children.Add(SatelliteBtn);
        layerButtons.Children.Add(HybridBtn);
        layerButtons.Children.Add(separator);
        layerButtons.Children.Add(kmlButton);
        layerButtons.Children.Add(gpxButton);
        layerPanel.Child = layerButtons;
        mapArea.Children.Add(layerPanel);

        // Altitude legend
        var legendPanel = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(10),
            ZIndex = 10,
            Background = new ImmutableSolidColorBrush(0xE6141B24),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
        };
        legendPanel.Bind(Visual.IsVisibleProperty, new Binding("HasFlightPath"));
        BindResource(legendPanel, Border.BorderBrushProperty, "PanelBorderBrush");

        var legendStack = new StackPanel { Spacing = 5 };
        var legendTitle = new TextBlock { Text = "고도", FontSize = 10, FontWeight = FontWeight.Bold };
        BindResource(legendTitle, TextBlock.ForegroundProperty, "TextMutedBrush");
        legendStack.Children.Add(legendTitle);

        var legendGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6,
        };
        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        gradientBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFFF4F5E), 0));
        gradientBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFFFD166), 0.25));
        gradientBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF33C481), 0.5));
        gradientBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF00E5FF), 0.75));
        gradientBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF2C7BE5), 1));
        var gradientBar = new Border
        {
            Width = 12,
            Height = 72,
            CornerRadius = new CornerRadius(3),
            Background = gradientBrush,
        };
        Grid.SetColumn(gradientBar, 0);
        Grid.SetRowSpan(gradientBar, 3);
        legendGrid.Children.Add(gradientBar);

        AltLegendMax = Register(CreateLegendText(VerticalAlignment.Top), "AltLegendMax");
        Grid.SetColumn(AltLegendMax, 1);
        Grid.SetRow(AltLegendMax, 0);
        legendGrid.Children.Add(AltLegendMax);

        AltLegendMin = Register(CreateLegendText(VerticalAlignment.Bottom), "AltLegendMin");
        Grid.SetColumn(AltLegendMin, 1);
        Grid.SetRow(AltLegendMin, 2);
        legendGrid.Children.Add(AltLegendMin);

        legendStack.Children.Add(legendGrid);
        legendPanel.Child = legendStack;
        mapArea.Children.Add(legendPanel);

        // Time scrubber
        var scrubPanel = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(10),
            ZIndex = 10,
            Background = new ImmutableSolidColorBrush(0xE6141B24),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
        };
        scrubPanel.Bind(Visual.IsVisibleProperty, new Binding("HasFlightPath"));
        BindResource(scrubPanel, Border.BorderBrushProperty, "PanelBorderBrush");

        var scrubGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        var clockIcon = new TextBlock { Text = "⏱", FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(clockIcon, 0);
        BindResource(clockIcon, TextBlock.ForegroundProperty, "AccentBrush");
        scrubGrid.Children.Add(clockIcon);

        TimeScrub = Register(new Slider
        {
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center,
        }, "TimeScrub");
        Grid.SetColumn(TimeScrub, 1);
        TimeScrub.ValueChanged += OnScrub;
        scrubGrid.Children.Add(TimeScrub);

        ScrubReadout = Register(new TextBlock
        {
            Text = "00:00",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas,monospace"),
        }, "ScrubReadout");
        Grid.SetColumn(ScrubReadout, 2);
        BindResource(ScrubReadout, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        scrubGrid.Children.Add(ScrubReadout);

        scrubPanel.Child = scrubGrid;
        mapArea.Children.Add(scrubPanel);

        // No-GPS notice
        var noGpsPanel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 12, 18, 12),
        };
        noGpsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasFlightPath") { Converter = BoolConverters.Not });
        BindResource(noGpsPanel, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(noGpsPanel, Border.BorderBrushProperty, "PanelBorderBrush");

        var noGpsStack = new StackPanel { Spacing = 6 };
        var noGpsTitle = new TextBlock
        {
            Text = "🛰\uFE0F GPS 위치 데이터 없음",
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(noGpsTitle, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var noGpsDetail = new TextBlock
        {
            Text = "이 로그에는 지도에 표시할 GPS 궤적이 없습니다.",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(noGpsDetail, TextBlock.ForegroundProperty, "TextMutedBrush");
        noGpsStack.Children.Add(noGpsTitle);
        noGpsStack.Children.Add(noGpsDetail);
        noGpsPanel.Child = noGpsStack;
        mapArea.Children.Add(noGpsPanel);

        // Strip splitter
        StripSplitter = Register(new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        }, "StripSplitter");
        Grid.SetRow(StripSplitter, 1);
        StripSplitter.Classes.Add("horizontal-splitter");
        StripSplitter.Bind(Visual.IsVisibleProperty, new Binding("HasScrubState"));
        StripSplitter.DragCompleted += OnStripSplitterDragCompleted;
        ToolTip.SetTip(StripSplitter, "위아래로 끌어 상태 표시 영역 높이 조절");
        LayoutRoot.Children.Add(StripSplitter);

        // Bottom strip
        StripBorder = Register(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
        }, "StripBorder");
        Grid.SetRow(StripBorder, StripRowIndex);
        StripBorder.Bind(Visual.IsVisibleProperty, new Binding("HasScrubState"));
        BindResource(StripBorder, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(StripBorder, Border.BorderBrushProperty, "PanelBorderBrush");

        StripGrid = Register(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,Auto,Auto,Auto,Auto,*"),
            ColumnSpacing = 12,
            MinHeight = 112,
        }, "StripGrid");

        var hud = new HudControl
        {
            Width = 140,
            Height = 112,
            VerticalAlignment = VerticalAlignment.Top,
            IsConnected = true,
        };
        Grid.SetColumn(hud, 0);
        hud.Bind(HudControl.RollProperty, new Binding("ScrubRoll"));
        hud.Bind(HudControl.PitchProperty, new Binding("ScrubPitch"));
        hud.Bind(HudControl.YawProperty, new Binding("ScrubYaw"));
        hud.Bind(HudControl.AltitudeProperty, new Binding("ScrubHudAltitude"));
        hud.Bind(HudControl.AirspeedProperty, new Binding("ScrubHudAirspeed"));
        hud.Bind(HudControl.GroundspeedProperty, new Binding("ScrubHudGroundspeed"));
        hud.Bind(HudControl.ClimbRateProperty, new Binding("ScrubHudClimbRate"));
        StripGrid.Children.Add(hud);

        var readouts = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,96,96,96"),
            RowDefinitions = new RowDefinitions("28,28,28,28"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(readouts, 1);
        readouts.Children.Add(CreateReadout(0, 0, "시각", "ScrubClock", out _));
        readouts.Children.Add(CreateReadout(1, 0, "비행 모드", "ScrubMode", out var modeValue));
        modeValue.Foreground = new ImmutableSolidColorBrush(0xFF00E5FF);
        readouts.Children.Add(CreateReadout(2, 0, "시동", "ScrubArmed", out var armedValue));
        armedValue.Bind(TextBlock.ForegroundProperty, new Binding("ScrubArmedColor"));
        readouts.Children.Add(CreateReadout(3, 0, "고도 (홈 기준)", "ScrubAltitude", out _));
        readouts.Children.Add(CreateReadout(0, 1, "대지속도", "ScrubGroundspeed", out _));
        readouts.Children.Add(CreateReadout(1, 1, "대기속도", "ScrubAirspeed", out _));
        readouts.Children.Add(CreateReadout(2, 1, "상승률", "ScrubClimb", out _));
        readouts.Children.Add(CreateReadout(3, 1, "진동 (최대축)", "ScrubVibe", out _));
        readouts.Children.Add(CreateReadout(0, 2, "롤", "ScrubAttitudeRoll", out _));
        readouts.Children.Add(CreateReadout(1, 2, "피치", "ScrubAttitudePitch", out _));
        readouts.Children.Add(CreateReadout(2, 2, "요", "ScrubAttitudeYaw", out _));
        readouts.Children.Add(CreateReadout(3, 2, "위성 / HDOP", "ScrubSats", out _));
        readouts.Children.Add(CreateReadout(0, 3, "GPS", "ScrubGpsFix", out _));
        readouts.Children.Add(CreateReadout(1, 3, "전압", "ScrubVoltage", out _));
        readouts.Children.Add(CreateReadout(2, 3, "전류", "ScrubCurrent", out _));
        readouts.Children.Add(CreateReadout(3, 3, "위치", "ScrubPosition", out var positionValue));
        positionValue.FontSize = 10;
        StripGrid.Children.Add(readouts);

        var rcColumn = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(rcColumn, 2);
        var rcLabel = new TextBlock { Text = "조종기" };
        rcLabel.Classes.Add("readout-label");
        Grid.SetRow(rcLabel, 0);
        rcColumn.Children.Add(rcLabel);
        var rcSticks = new RcStickControl
        {
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetRow(rcSticks, 1);
        rcSticks.Bind(RcStickControl.RollPwmProperty, new Binding("ScrubRcRoll"));
        rcSticks.Bind(RcStickControl.PitchPwmProperty, new Binding("ScrubRcPitch"));
        rcSticks.Bind(RcStickControl.ThrottlePwmProperty, new Binding("ScrubRcThrottle"));
        rcSticks.Bind(RcStickControl.YawPwmProperty, new Binding("ScrubRcYaw"));
        ToolTip.SetTip(rcSticks, "RCIN 1-4 (Mode 2). 피치는 ArduPilot 규약대로 반대로 그린다 — 스틱을 밀면(기수 하강) 점이 위로 간다.");
        rcColumn.Children.Add(rcSticks);
        StripGrid.Children.Add(rcColumn);

        var spacer = new Border { Background = new ImmutableSolidColorBrush(0x00FFFFFF) };
        Grid.SetColumn(spacer, MessageFillerColumnIndex);
        StripGrid.Children.Add(spacer);

        MessageSplitter = Register(new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        }, "MessageSplitter");
        Grid.SetColumn(MessageSplitter, 4);
        MessageSplitter.Classes.Add("vertical-splitter");
        MessageSplitter.DragCompleted += OnMessageSplitterDragCompleted;
        ToolTip.SetTip(MessageSplitter, "좌우로 끌어 메시지 목록 너비 조절");
        StripGrid.Children.Add(MessageSplitter);

        MessageBorder = Register(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 8, 4),
            MinWidth = LogFlightStripLayout.MinMessageWidth,
        }, "MessageBorder");
        Grid.SetColumn(MessageBorder, MessageColumnIndex);
        BindResource(MessageBorder, Border.BackgroundProperty, "SurfaceAltBrush");
        BindResource(MessageBorder, Border.BorderBrushProperty, "PanelBorderBrush");

        var messageScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var messageList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<LogScrubMessage>((message, _) => new TextBlock
            {
                Text = $"{message?.Time}  {message?.Text}",
                Foreground = message == null ? null : Brush.Parse(message.Color),
                TextWrapping = TextWrapping.Wrap,
            }),
        };
        messageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScrubMessages"));
        messageScroll.Content = messageList;
        MessageBorder.Child = messageScroll;
        StripGrid.Children.Add(MessageBorder);

        StripBorder.Child = StripGrid;
        LayoutRoot.Children.Add(StripBorder);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Dynamic resource lookups follow theme or resource changes at runtime, unlike a one-time
    /// brush assignment.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The handler is attached here and never detached, so each button keeps its handler for the
    /// control's lifetime.
    /// </summary>
    private static Button CreateToolButton(string content, string foregroundKey, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            Content = content,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Every tool button gets the same background. Only the foreground key differs: layer
        // buttons use TextSecondaryBrush and export buttons use AccentGreenFg.
        BindResource(button, TemplatedControl.BackgroundProperty, "SurfaceAltBrush");
        BindResource(button, TemplatedControl.ForegroundProperty, foregroundKey);
        button.Click += onClick;
        return button;
    }

    private static TextBlock CreateLegendText(VerticalAlignment verticalAlignment)
    {
        // The dash stays until something assigns Text. The two instances sit at the top and bottom
        // of the 72-high gradient bar.
        var text = new TextBlock
        {
            Text = "—",
            FontSize = 10,
            FontFamily = new FontFamily("Consolas,monospace"),
            VerticalAlignment = verticalAlignment,
        };
        BindResource(text, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        return text;
    }

    /// <summary>
    /// Places a label over a bound value at the given cell of the readouts grid. The value block is
    /// returned through out so callers can override its colour or font size.
    /// </summary>
    private static StackPanel CreateReadout(int column, int row, string label, string valuePath, out TextBlock value)
    {
        // The panel carries the grid cell, so callers add it straight into the four-by-four
        // readouts grid.
        var panel = new StackPanel();
        Grid.SetColumn(panel, column);
        Grid.SetRow(panel, row);

        var labelText = new TextBlock { Text = label };
        labelText.Classes.Add("readout-label");
        panel.Children.Add(labelText);

        // The readout-value style caps width at 90 and trims overflow with an ellipsis, so long
        // text never widens the 96-wide cell.
        value = new TextBlock();
        value.Classes.Add("readout-value");
        // The path resolves against the inherited DataContext; for example, "ScrubClock" reads
        // ScrubClock.
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        panel.Children.Add(value);

        return panel;
    }

    #nullable restore
}
