/*
 * Builds the antenna-offset card in code. A left column holds numeric offset inputs for the base
 * and rover antennas, and a right column holds top and side schematic canvases with a draggable
 * dot and label for each antenna. The helpers each configure one control and return it, so calls
 * can nest. Theme colours are bound through resource observables, and data values are bound to
 * paths under MainViewModel. The four antenna dots are stored in fields and registered in a
 * NameScope, which is attached to the view and completed only after every registration.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GcsX.Converters;

namespace GcsX.Views;

public partial class AntennaCardView : UserControl
{
    /// <summary>
    /// Static immutable brushes shared by every instance of the card; the colours are packed ARGB
    /// values.
    /// </summary>
    private static readonly IBrush GridLineBrush = new ImmutableSolidColorBrush(0x33808080);
    private static readonly IBrush CenterMarkBrush = new ImmutableSolidColorBrush(0xFF808080);
    private static readonly IBrush FrameBrush = new ImmutableSolidColorBrush(0x44A0A0A0);
    private static readonly IBrush ArrowBrush = new ImmutableSolidColorBrush(0x66A0A0A0);

    /// <summary>
    /// Assigned only inside InitializeComponent; the null! initialiser only silences nullable
    /// warnings, so these must not be read before that method has run.
    /// </summary>
    private Ellipse BaseAntennaNode = null!;
    private Ellipse RoverAntennaNode = null!;
    private Ellipse BaseSideAntennaNode = null!;
    private Ellipse RoverSideAntennaNode = null!;

    /// <summary>
    /// Canvas children draw in insertion order, so the frame, arrow and info text go in before the
    /// nodes, and each node comes before its label. The top-view rotor rings are 16 wide and placed
    /// at 92 or 192, which centres them on the X-frame ends at 100 and 200. Both antennas get a
    /// node in each canvas, and each canvas has its own press, move and release handlers.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var settingsPanel = new StackPanel
        {
            Spacing = 16,
            Margin = new Thickness(0, 0, 12, 0),
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        settingsPanel.Children.Add(BuildOffsetCard("Base Antenna (GPS1)", "AccentBrush", "Base", "IsBaseAntennaAdjustable"));
        settingsPanel.Children.Add(BuildOffsetCard("Rover Antenna (GPS2)", "DangerFg", "Rover", "IsRoverAntennaAdjustable"));

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = settingsPanel
        };
        Grid.SetColumn(scroller, 0);

        // Top view
        var topCanvas = BuildViewCanvas();
        topCanvas.PointerMoved += OnCanvasPointerMoved;
        topCanvas.PointerReleased += OnCanvasPointerReleased;
        topCanvas.Children.Add(FrameLine(100, 100, 200, 200, 4));
        topCanvas.Children.Add(FrameLine(100, 200, 200, 100, 4));
        foreach (var (left, top) in new[] { (92d, 92d), (192d, 92d), (92d, 192d), (192d, 192d) })
        {
            topCanvas.Children.Add(PlaceAt(new Ellipse
            {
                Width = 16,
                Height = 16,
                Stroke = FrameBrush,
                StrokeThickness = 2
            }, left, top));
        }
        topCanvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 150 50 L 142 65 L 158 65 Z"),
            Fill = ArrowBrush
        });
        topCanvas.Children.Add(PlaceAt(MutedText("앞 (Forward)", 8), 125, 35));
        topCanvas.Children.Add(BuildInfoPanel());
        BaseAntennaNode = AddAntennaNode(topCanvas, nameScope, "BaseAntennaNode", "IsBaseAntennaAdjustable", "AccentBrush", "BaseCanvas", OnAntennaPointerPressed);
        topCanvas.Children.Add(BuildAntennaLabel("Base", "IsBaseAntennaAdjustable", "AccentBrush", "BaseCanvas", new Thickness(8, -10, 0, 0)));
        RoverAntennaNode = AddAntennaNode(topCanvas, nameScope, "RoverAntennaNode", "IsRoverAntennaAdjustable", "DangerFg", "RoverCanvas", OnAntennaPointerPressed);
        topCanvas.Children.Add(BuildAntennaLabel("Rover", "IsRoverAntennaAdjustable", "DangerFg", "RoverCanvas", new Thickness(8, 8, 0, 0)));

        // Side view
        var sideCanvas = BuildViewCanvas();
        sideCanvas.PointerMoved += OnSideCanvasPointerMoved;
        sideCanvas.PointerReleased += OnSideCanvasPointerReleased;
        sideCanvas.Children.Add(FrameLine(80, 150, 220, 150, 4));
        sideCanvas.Children.Add(FrameLine(110, 150, 100, 185, 3));
        sideCanvas.Children.Add(FrameLine(190, 150, 200, 185, 3));
        sideCanvas.Children.Add(FrameLine(90, 185, 210, 185, 2));
        sideCanvas.Children.Add(PlaceAt(MutedText("위 (Up)", 8), 138, 85));
        sideCanvas.Children.Add(BuildInfoPanel());
        BaseSideAntennaNode = AddAntennaNode(sideCanvas, nameScope, "BaseSideAntennaNode", "IsBaseAntennaAdjustable", "AccentBrush", "BaseSideCanvas", OnSideAntennaPointerPressed);
        sideCanvas.Children.Add(BuildAntennaLabel("Base", "IsBaseAntennaAdjustable", "AccentBrush", "BaseSideCanvas", new Thickness(8, -10, 0, 0)));
        RoverSideAntennaNode = AddAntennaNode(sideCanvas, nameScope, "RoverSideAntennaNode", "IsRoverAntennaAdjustable", "DangerFg", "RoverSideCanvas", OnSideAntennaPointerPressed);
        sideCanvas.Children.Add(BuildAntennaLabel("Rover", "IsRoverAntennaAdjustable", "DangerFg", "RoverSideCanvas", new Thickness(8, 8, 0, 0)));

        var views = new Grid
        {
            RowDefinitions = new RowDefinitions("*,*"),
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(views, 1);
        views.Children.Add(BuildViewPanel("Top View (위에서 본 모습)", topCanvas, 0, new Thickness(0, 0, 0, 6)));
        views.Children.Add(BuildViewPanel("Side View (뒤에서 본 모습)", sideCanvas, 1, new Thickness(0, 6, 0, 0)));

        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(12)
        };
        columns.Children.Add(scroller);
        columns.Children.Add(views);

        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Child = columns
        };
        WithResource(frame, Border.BackgroundProperty, "SurfaceAltBrush");
        WithResource(frame, Border.BorderBrushProperty, "PanelBorderBrush");
        Content = frame;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binding to the resource observable, rather than looking the resource up once, keeps the
    /// property following later resource changes; returning the target allows chaining.
    /// </summary>
    private static T WithResource<T>(T target, AvaloniaProperty property, string key) where T : StyledElement
    {
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }

    /// <summary>
    /// All data paths are relative to the card's MainViewModel, which holds the antenna offsets,
    /// their canvas positions and whether each antenna can be adjusted.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null) =>
        target.Bind(property, new Binding("MainViewModel." + path) { Converter = converter });

    /// <summary>
    /// Sets the Canvas attached properties; they only affect layout when the control's parent is a
    /// Canvas.
    /// </summary>
    private static T PlaceAt<T>(T control, double left, double top) where T : Control
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        return control;
    }

    private static TextBlock MutedText(string text, double fontSize) =>
        WithResource(new TextBlock { Text = text, FontSize = fontSize }, TextBlock.ForegroundProperty, "TextMutedBrush");

    /// <summary>
    /// Shared card chrome whose background and border come from theme resources.
    /// </summary>
    private static Border BuildCard(Control child, Thickness padding, Thickness margin)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding,
            Margin = margin,
            Child = child
        };
        WithResource(card, Border.BackgroundProperty, "SurfaceBrush");
        return WithResource(card, Border.BorderBrushProperty, "PanelBorderBrush");
    }

    /// <summary>
    /// The prefix "Base" or "Rover" is joined with OffsetX, OffsetY and OffsetZ to form the value
    /// paths, for example "BaseOffsetX". All three inputs share one enabled path, so the whole card is enabled or disabled
    /// together.
    /// </summary>
    private static Border BuildOffsetCard(string title, string titleBrushKey, string prefix, string enabledPath)
    {
        // Columns are an 80-wide caption, a 150-wide input holding a 140-wide NumericUpDown, and
        // an Auto unit label; row n holds axis n.
        var fields = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("80,150,Auto")
        };
        AddOffsetRow(fields, 0, "X (앞 / 뒤):", prefix + "OffsetX", enabledPath);
        AddOffsetRow(fields, 1, "Y (좌 / 우):", prefix + "OffsetY", enabledPath);
        AddOffsetRow(fields, 2, "Z (높이):", prefix + "OffsetZ", enabledPath);

        var separator = WithResource(new Separator
        {
            Height = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 200,
            Margin = new Thickness(0, 4, 0, 4)
        }, TemplatedControl.BackgroundProperty, "PanelBorderBrush");

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(WithResource(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeight.Bold
        }, TextBlock.ForegroundProperty, titleBrushKey));
        content.Children.Add(separator);
        content.Children.Add(fields);
        content.Children.Add(MutedText("* 무게중심 기준 오프셋 (단위: cm)", 9));

        // default gives a zero Thickness, so the card adds no margin of its own and the StackPanel
        // spacing separates the cards.
        return BuildCard(content, new Thickness(12), default);
    }

    /// <summary>
    /// Fills one grid row with a caption, a bound numeric input and a "cm" suffix.
    /// </summary>
    private static void AddOffsetRow(Grid grid, int row, string label, string valuePath, string enabledPath)
    {
        var caption = MutedText(label, 11);
        caption.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(caption, row);
        Grid.SetColumn(caption, 0);
        grid.Children.Add(caption);

        // ClipValueToMinMax clamps entered values to the ±500 range, so typing 600 becomes 500;
        // FormatString shows one decimal place to match the 0.1 increment.
        var input = new NumericUpDown
        {
            ClipValueToMinMax = true,
            Minimum = -500m,
            Maximum = 500m,
            Increment = 0.1m,
            FormatString = "0.0",
            Height = 24,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 140,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        };
        // The offset value passes through SafeOffsetConverter on its way between the view model
        // and the decimal control.
        BindTo(input, NumericUpDown.ValueProperty, valuePath, SafeOffsetConverter.Instance);
        // The enabled path is the same one that drives the dots' visibility on the canvases, so a
        // non-adjustable antenna both hides its dots and locks its inputs.
        BindTo(input, InputElement.IsEnabledProperty, enabledPath);
        Grid.SetRow(input, row);
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);

        var unit = MutedText("cm", 11);
        unit.VerticalAlignment = VerticalAlignment.Center;
        unit.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetRow(unit, row);
        Grid.SetColumn(unit, 2);
        grid.Children.Add(unit);
    }

    /// <summary>
    /// The Uniform Viewbox scales the fixed 300×300 canvas to the available space without
    /// distorting it; the caption takes row 0 and the view takes the rest.
    /// </summary>
    private static Border BuildViewPanel(string title, Canvas canvas, int row, Thickness margin)
    {
        var caption = MutedText(title, 10);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetRow(caption, 0);

        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4),
            Child = canvas
        };
        Grid.SetRow(viewbox, 1);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.Children.Add(caption);
        layout.Children.Add(viewbox);

        var panel = BuildCard(layout, new Thickness(6), margin);
        Grid.SetRow(panel, row);
        return panel;
    }

    /// <summary>
    /// Grid lines every 50 units skip 150, because the dashed centre lines are drawn there instead.
    /// The 10×10 centre mark placed at 145 is centred on (150,150). ClipToBounds keeps dragged
    /// nodes from painting outside the square.
    /// </summary>
    private static Canvas BuildViewCanvas()
    {
        var canvas = new Canvas { Width = 300, Height = 300, ClipToBounds = true };

        foreach (var y in new[] { 50d, 100d, 200d, 250d })
            canvas.Children.Add(new Line { StartPoint = new Point(0, y), EndPoint = new Point(300, y), Stroke = GridLineBrush, StrokeThickness = 0.5 });
        foreach (var x in new[] { 50d, 100d, 200d, 250d })
            canvas.Children.Add(new Line { StartPoint = new Point(x, 0), EndPoint = new Point(x, 300), Stroke = GridLineBrush, StrokeThickness = 0.5 });

        canvas.Children.Add(CenterLine(new Point(0, 150), new Point(300, 150)));
        canvas.Children.Add(CenterLine(new Point(150, 0), new Point(150, 300)));

        canvas.Children.Add(PlaceAt(new Ellipse { Width = 10, Height = 10, Fill = CenterMarkBrush }, 145, 145));
        return canvas;
    }

    private static Line CenterLine(Point start, Point end) =>
        WithResource(new Line
        {
            StartPoint = start,
            EndPoint = end,
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 4, 4 }
        }, Shape.StrokeProperty, "PanelBorderBrush");

    private static Line FrameLine(double x1, double y1, double x2, double y2, double thickness) =>
        new Line
        {
            StartPoint = new Point(x1, y1),
            EndPoint = new Point(x2, y2),
            Stroke = FrameBrush,
            StrokeThickness = thickness
        };

    /// <summary>
    /// Placed at (10,10) in the canvas corner; both canvases get their own copy showing the base
    /// and rover detail strings in the antennas' colours.
    /// </summary>
    private static StackPanel BuildInfoPanel()
    {
        var panel = PlaceAt(new StackPanel { Spacing = 2 }, 10, 10);
        panel.Children.Add(InfoText("BaseOffsetDetails", "AccentBrush"));
        panel.Children.Add(InfoText("RoverOffsetDetails", "DangerFg"));
        return panel;
    }

    private static TextBlock InfoText(string path, string brushKey)
    {
        var text = WithResource(new TextBlock { FontSize = 9, FontWeight = FontWeight.Bold }, TextBlock.ForegroundProperty, brushKey);
        BindTo(text, TextBlock.TextProperty, path);
        return text;
    }

    /// <summary>
    /// The −6 margins centre the 12×12 dot on its bound position. For example, with BaseCanvasX at
    /// 120 the left edge sits at 114 and the centre at 120. Visibility follows the adjustable flag,
    /// and the name registration lets the dot be found through the view's name scope.
    /// </summary>
    private static Ellipse AddAntennaNode(Canvas canvas, NameScope nameScope, string name, string visiblePath, string fillKey, string positionPath, EventHandler<PointerPressedEventArgs> pressed)
    {
        var node = WithResource(new Ellipse
        {
            Name = name,
            Width = 12,
            Height = 12,
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Margin = new Thickness(-6, -6, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        }, Shape.FillProperty, fillKey);
        BindTo(node, Visual.IsVisibleProperty, visiblePath);
        BindTo(node, Canvas.LeftProperty, positionPath + "X");
        BindTo(node, Canvas.TopProperty, positionPath + "Y");
        node.PointerPressed += pressed;
        nameScope.Register(name, node);
        canvas.Children.Add(node);
        return node;
    }

    /// <summary>
    /// Shares the node's position bindings, and its margin shifts it right of the dot. Base is
    /// lifted 10 units and Rover lowered 8, so the two labels separate when the dots are close.
    /// </summary>
    private static TextBlock BuildAntennaLabel(string text, string visiblePath, string brushKey, string positionPath, Thickness margin)
    {
        var label = WithResource(new TextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Margin = margin
        }, TextBlock.ForegroundProperty, brushKey);
        BindTo(label, Visual.IsVisibleProperty, visiblePath);
        BindTo(label, Canvas.LeftProperty, positionPath + "X");
        BindTo(label, Canvas.TopProperty, positionPath + "Y");
        return label;
    }
}
