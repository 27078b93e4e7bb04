/*
 * Builds the parameter editor view entirely in code: a tree of parameter categories on the left, a
 * draggable splitter, and on the right a toolbar, a filter bar, a parameter data grid and a detail
 * host. InitializeComponent drives construction by calling the Create builders, which also fill
 * the named fields that it then registers in a name scope. Nearly every control binds by property
 * name through ReflectionBinding to the inherited DataContext, the view model that supplies
 * collections, flags and commands. Data grid header cells reach that view model through the
 * enclosing DataGrid, and colours come from resource keys through BindResource.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GcsX.Controls;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class ParametersControl : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Each of these fields is assigned by a builder during InitializeComponent; the null!
    /// initialisers only silence nullable warnings until then, so none may be used before
    /// InitializeComponent runs.
    /// </summary>
    private Grid BodyGrid = null!;
    private TreeView ParameterTreeView = null!;
    private Border GridSearchBox = null!;
    private TextBox GridSearchTextBox = null!;
    private GcsDataGrid ParamsDataGrid = null!;
    private ContentControl DetailHost = null!;

    /// <summary>
    /// Lays out three columns: the tree in column 0 (at least 250 wide), the splitter in Auto
    /// column 1, and the parameter panel in star column 2 (at least 480 wide). The splitter's
    /// PreviousAndNext behaviour resizes columns 0 and 2. The name scope is built last because the
    /// builders are what assign the named fields; registering earlier would register nulls. The
    /// filter-on style added here is what the column header indicators switch on through their
    /// class binding.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(LoadSharedStyles());
        Styles.Add(new Style(x => x.OfType<Border>().Class("filter-on"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Brush.Parse("#FF00E5FF")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5))
            }
        });

        BodyGrid = new Grid { Name = "BodyGrid" };
        var treeColumn = new ColumnDefinition { MinWidth = 250 };
        // The tree column follows the view model's width once there is a view model to follow.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is IParametersViewModel)
                treeColumn.Bind(ColumnDefinition.WidthProperty, new ReflectionBinding(nameof(IParametersViewModel.MiddleColumnWidth))
                {
                    Source = DataContext,
                    Mode = BindingMode.TwoWay
                });
        };
        BodyGrid.ColumnDefinitions.Add(treeColumn);
        BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 480 });

        var treePanel = CreatePanelFrame(0);
        treePanel.Child = new Panel { Children = { CreateTreeSection(), CreateLoadingOverlay() } };
        BodyGrid.Children.Add(treePanel);

        var splitter = new GridSplitter
        {
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(splitter, 1);
        splitter.Classes.Add("vertical-splitter");
        BodyGrid.Children.Add(splitter);

        var parameterPanel = CreatePanelFrame(2);
        parameterPanel.Child = new Panel { Children = { CreateParameterSection(), CreateLoadingOverlay() } };
        BodyGrid.Children.Add(parameterPanel);

        Content = BodyGrid;

        var nameScope = new NameScope();
        nameScope.Register("BodyGrid", BodyGrid);
        nameScope.Register("ParameterTreeView", ParameterTreeView);
        nameScope.Register("GridSearchBox", GridSearchBox);
        nameScope.Register("GridSearchTextBox", GridSearchTextBox);
        nameScope.Register("ParamsDataGrid", ParamsDataGrid);
        nameScope.Register("DetailHost", DetailHost);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Both side panels use this frame, so a single ShowParameterColumns flag on the view model
    /// shows or hides both columns together.
    /// </summary>
    private static Border CreatePanelFrame(int column)
    {
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4)
        };
        // The column index is the only thing that differs between the two frames; 0 puts it in the
        // tree column and 2 in the star column beyond the splitter.
        Grid.SetColumn(frame, column);
        BindResource(frame, Border.BackgroundProperty, "SurfaceAltBrush");
        BindResource(frame, Border.BorderBrushProperty, "PanelBorderBrush");
        // The binding has no source, so it resolves against the frame's inherited DataContext.
        frame.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowParameterColumns"));
        return frame;
    }

    /// <summary>
    /// A new overlay is built on every call because a control can have only one parent;
    /// InitializeComponent calls this once for each panel, and both copies follow the same
    /// ShowParametersLoadingOverlay flag.
    /// </summary>
    private static Border CreateLoadingOverlay()
    {
        var message = new TextBlock
        {
            Text = "파라미터 로딩 중...",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(message, TextBlock.ForegroundProperty, "TextPrimaryBrush");

        // ZIndex 9 draws the overlay above the section that shares its Panel, so while it is
        // visible it covers the tree or grid and takes their pointer input.
        var overlay = new Border
        {
            Background = Brush.Parse("#ED121214"),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            ZIndex = 9,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "⏳", FontSize = 48, HorizontalAlignment = HorizontalAlignment.Center },
                    message
                }
            }
        };
        BindResource(overlay, Border.BorderBrushProperty, "PanelBorderBrush");
        overlay.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowParametersLoadingOverlay"));
        return overlay;
    }

    /// <summary>
    /// Two rows: an Auto header holding the title, and a star row where the framed tree takes the
    /// rest of the height.
    /// </summary>
    private Grid CreateTreeSection()
    {
        var section = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*"),
            Margin = new Thickness(4)
        };
        var title = new TextBlock
        {
            Text = "Parameters",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        header.Children.Add(title);
        section.Children.Add(header);

        var treeFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(1)
        };
        Grid.SetRow(treeFrame, 1);
        BindResource(treeFrame, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(treeFrame, Border.BorderBrushProperty, "PanelBorderBrush");

        // Kept in a field so the name scope can register it once InitializeComponent has built the
        // sections.
        ParameterTreeView = new TreeView
        {
            Name = "ParameterTreeView",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        ParameterTreeView.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ParameterTree"));
        // TwoWay keeps the view model's SelectedNode and the tree selection in step; the selection
        // info, the empty hint and the data grid all key off that same SelectedNode.
        ParameterTreeView.Bind(TreeView.SelectedItemProperty, new ReflectionBinding("SelectedNode") { Mode = BindingMode.TwoWay });
        // A setter binding inside a TreeViewItem style resolves against each item's own
        // DataContext, so every node view model holds its own IsExpanded state and the view model
        // can expand or collapse nodes.
        ParameterTreeView.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new ReflectionBinding("IsExpanded") { Mode = BindingMode.TwoWay })
            }
        });
        // The first function builds each node's visual; the second returns node.Children, which
        // gives the tree its hierarchy by supplying each node's children.
        ParameterTreeView.DataTemplates.Add(new FuncTreeDataTemplate<ParameterTreeNodeViewModel>(
            (_, _) => CreateTreeNodeContent(),
            node => node.Children));

        treeFrame.Child = ParameterTreeView;
        section.Children.Add(treeFrame);
        return section;
    }

    /// <summary>
    /// Four rows: toolbar (Auto), filter bar (Auto), content (star) and detail host (Auto), so the
    /// data grid row takes whatever height the others leave.
    /// </summary>
    private Grid CreateParameterSection()
    {
        var section = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };

        section.Children.Add(CreateToolbar());

        var filterBar = CreateFilterBar();
        Grid.SetRow(filterBar, 1);
        section.Children.Add(filterBar);

        // The hint and the data grid share this single cell; their visibility binds to
        // SelectedNode with opposite converters, so the hint shows when SelectedNode is null and
        // the grid shows otherwise.
        var content = new Grid();
        Grid.SetRow(content, 2);
        content.Children.Add(CreateEmptySelectionHint());
        content.Children.Add(CreateParameterGrid());
        section.Children.Add(content);

        // Assigned to a field here so InitializeComponent can register it by name after this
        // method returns.
        DetailHost = new ContentControl { Name = "DetailHost" };
        Grid.SetRow(DetailHost, 3);
        section.Children.Add(DetailHost);

        return section;
    }

    /// <summary>
    /// Column 0 is star for the selection info and columns 1 to 7 are Auto, one per button, so the
    /// buttons stay right-aligned at their natural width while the info takes the rest.
    /// </summary>
    private static Grid CreateToolbar()
    {
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(4)
        };

        toolbar.Children.Add(CreateSelectionInfo());
        // Load File and Save File pass no enabled path, so they are shown only when the view
        // model's command is non-null. The other five buttons are shown by ShowWriteActions and
        // enabled by their own flag.
        toolbar.Children.Add(CreateToolbarButton(1, "Load File", "LoadFromFileCommand", null, "AccentCyanFg"));
        toolbar.Children.Add(CreateToolbarButton(2, "Save File", "SaveToFileCommand", null, "AccentBrush"));
        toolbar.Children.Add(CreateToolbarButton(3, "Refresh", "FetchParametersCommand", "IsConnected", "AccentCyanFg"));
        toolbar.Children.Add(CreateToolbarButton(4, "Apply File", "ApplyAllFileValuesCommand", "HasFileValues", "BannerInfoFg"));
        toolbar.Children.Add(CreateToolbarButton(5, "Default", "ResetDefaultsCommand", "IsResetDefaultsEnabled", "AccentCyanFg"));
        toolbar.Children.Add(CreateToolbarButton(6, "Write", "WriteSelectedParameterCommand", "IsWriteSelectedEnabled", "AccentBrush"));
        // trailingGap false drops the 3-pixel right margin, so the last button ends flush with the
        // toolbar edge.
        toolbar.Children.Add(CreateToolbarButton(7, "Write All", "WriteAllModifiedCommand", "IsConnected", "DangerFg", trailingGap: false));

        return toolbar;
    }

    /// <summary>
    /// Stacks two rows: the selected category name, then a row pairing the drone ID (shown by
    /// ShowWriteActions) with the class selector row (shown by HasDroneIdParam).
    /// </summary>
    private static StackPanel CreateSelectionInfo()
    {
        var selectionName = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // "No Selection" is shown while SelectedNode is null.
        selectionName.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedNode")
        {
            Converter = new FuncValueConverter<ParameterTreeNodeViewModel?, string>(node => node?.Name ?? "No Selection")
        });
        BindResource(selectionName, TextBlock.ForegroundProperty, "AccentBrush");

        var categoryRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { CreateMutedLabel("Category:", 11), selectionName }
        };

        var droneId = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        droneId.Bind(TextBlock.TextProperty, new ReflectionBinding("DroneId"));
        BindResource(droneId, TextBlock.ForegroundProperty, "AccentCyanFg");

        var droneRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { CreateMutedLabel("Drone ID:", 10), droneId }
        };
        droneRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowWriteActions"));

        var classLabel = CreateMutedLabel("Class:", 10);
        classLabel.Margin = new Thickness(0);

        // MinHeight 0 lets the explicit Height of 22 take effect; a larger minimum from a theme
        // would otherwise win over Height.
        var classSelector = new ComboBox
        {
            Height = 22,
            MinHeight = 0,
            Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 10,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0)
        };
        classSelector.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("DroneClassOptions"));
        // TwoWay lets a pick in the combo box write SelectedDroneClass back to the view model; the
        // choices come from DroneClassOptions.
        classSelector.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding("SelectedDroneClass") { Mode = BindingMode.TwoWay });
        BindResource(classSelector, ComboBox.BackgroundProperty, "ControlBrush");
        BindResource(classSelector, ComboBox.ForegroundProperty, "AccentCyanFg");
        BindResource(classSelector, ComboBox.BorderBrushProperty, "PanelBorderBrush");

        var movingBase = new CheckBox
        {
            Content = "Moving Base RTK",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10,
            Margin = new Thickness(0),
            Padding = new Thickness(4, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The Moving Base RTK option sits in the class row, so it is shown only when both
        // HasDroneIdParam and IsMovingBaseRtkEnabled are true.
        movingBase.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("IsMovingBaseRtkSelected") { Mode = BindingMode.TwoWay });
        movingBase.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsMovingBaseRtkEnabled"));
        BindResource(movingBase, CheckBox.ForegroundProperty, "TextPrimaryBrush");

        var classRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { classLabel, classSelector, movingBase }
        };
        // Hiding this row also hides the Moving Base checkbox inside it, whatever
        // IsMovingBaseRtkEnabled says.
        classRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasDroneIdParam"));

        var detailRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24,
            Margin = new Thickness(0, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { droneRow, classRow }
        };

        var info = new StackPanel
        {
            Spacing = 2,
            Children = { categoryRow, detailRow }
        };
        Grid.SetColumn(info, 0);
        return info;
    }

    /// <summary>
    /// A muted-brush label at the given size; callers use 11 for the category row and 10 for the
    /// smaller detail row.
    /// </summary>
    private static TextBlock CreateMutedLabel(string text, double fontSize)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(label, TextBlock.ForegroundProperty, "TextMutedBrush");
        return label;
    }

    /// <summary>
    /// Builds one toolbar button for a given Grid column. Example: column 3, "Refresh",
    /// "FetchParametersCommand", "IsConnected" gives a button bound to FetchParametersCommand that
    /// is visible while ShowWriteActions is true and enabled while IsConnected is true, with a
    /// 3-pixel right gap.
    /// </summary>
    private static Button CreateToolbarButton(int column, string text, string commandPath, string? enabledPath, string foregroundKey, bool trailingGap = true)
    {
        var button = new Button
        {
            Content = text,
            Height = 24,
            Padding = new Thickness(6, 0, 6, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            FontWeight = FontWeight.Bold,
            FontSize = 10,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (trailingGap)
        {
            button.Margin = new Thickness(0, 0, 3, 0);
        }
        Grid.SetColumn(button, column);

        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        // With no enabled path, visibility comes from whether the command itself resolves to a
        // non-null value, so a view model that does not supply the command hides the button.
        if (enabledPath == null)
        {
            button.Bind(Visual.IsVisibleProperty, new ReflectionBinding(commandPath) { Converter = ObjectConverters.IsNotNull });
        }
        else
        {
            button.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowWriteActions"));
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding(enabledPath));
        }

        // Every button shares background and border brushes; only the foreground key changes, and
        // it is passed in by the caller.
        BindResource(button, Button.BackgroundProperty, "ControlBrush");
        BindResource(button, Button.ForegroundProperty, foregroundKey);
        BindResource(button, Button.BorderBrushProperty, "PanelBorderBrush");
        return button;
    }

    /// <summary>
    /// Two columns: the search box stretches in star column 0 and the Differences Only button sits
    /// at its natural width in Auto column 1. Inside the search box a three-column grid places the
    /// icon, the text box and the clear button.
    /// </summary>
    private Grid CreateFilterBar()
    {
        var filterBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 0, 4, 4)
        };

        var searchIcon = new TextBlock
        {
            Text = "🔍",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            FontSize = 11
        };
        BindResource(searchIcon, TextBlock.ForegroundProperty, "TextMutedBrush");

        // MinHeight 0 and zero padding let the explicit 20-pixel height apply so the text box fits
        // inside the 24-pixel border.
        GridSearchTextBox = new TextBox
        {
            Name = "GridSearchTextBox",
            PlaceholderText = "Filter parameters (comma-separated: PSC_VELXY_D, psc)",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Height = 20,
            MinHeight = 0,
            FontSize = 11,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(GridSearchTextBox, 1);
        // TwoWay sends each edit to GridSearchText; filtering the rows is left to the view model.
        GridSearchTextBox.Bind(TextBox.TextProperty, new ReflectionBinding("GridSearchText") { Mode = BindingMode.TwoWay });
        BindResource(GridSearchTextBox, TextBox.ForegroundProperty, "TextPrimaryBrush");
        BindResource(GridSearchTextBox, TextBox.CaretBrushProperty, "AccentBrush");

        var clearButton = new Button
        {
            Content = "✕",
            Width = 16,
            Height = 16,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brush.Parse("#FF3A3A42"),
            BorderThickness = new Thickness(0),
            FontSize = 9,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(clearButton, 2);
        clearButton.Bind(Button.CommandProperty, new ReflectionBinding("ClearGridSearchCommand"));
        // HasGridSearchText hides the clear button while there is nothing to clear.
        clearButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasGridSearchText"));
        ToolTip.SetTip(clearButton, "필터 제거");
        BindResource(clearButton, Button.ForegroundProperty, "TextPrimaryBrush");

        // The border gives the text box its visible frame, because the text box has a transparent
        // background and no border of its own.
        GridSearchBox = new Border
        {
            Name = "GridSearchBox",
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { searchIcon, GridSearchTextBox, clearButton }
            }
        };
        Grid.SetColumn(GridSearchBox, 0);
        BindResource(GridSearchBox, Border.BackgroundProperty, "ControlBrush");
        BindResource(GridSearchBox, Border.BorderBrushProperty, "PanelBorderBrush");
        filterBar.Children.Add(GridSearchBox);

        var differencesButton = new Button
        {
            Content = "✏\uFE0F Differences Only",
            Height = 24,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(5),
            FontSize = 10.5,
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(1)
        };
        Grid.SetColumn(differencesButton, 1);
        // Bound to the same ToggleOriginalFilterCommand as the Original column header, so both
        // controls toggle the same filter.
        differencesButton.Bind(Button.CommandProperty, new ReflectionBinding("ToggleOriginalFilterCommand"));
        BindResource(differencesButton, Button.BackgroundProperty, "ControlBrush");
        BindResource(differencesButton, Button.ForegroundProperty, "AccentAmberFg");
        BindResource(differencesButton, Button.BorderBrushProperty, "PanelBorderBrush");
        ToolTip.SetTip(differencesButton, "원래 값과 다른 수정된 파라미터만 보기");
        filterBar.Children.Add(differencesButton);

        return filterBar;
    }

    /// <summary>
    /// Shown only while SelectedNode is null, which is when the data grid sharing its cell is
    /// hidden.
    /// </summary>
    private static StackPanel CreateEmptySelectionHint()
    {
        var icon = new TextBlock
        {
            Text = "📋",
            FontSize = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(icon, TextBlock.ForegroundProperty, "PanelBorderBrush");

        var hint = new TextBlock
        {
            Text = "Select a category or parameter from the tree to view.",
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 250
        };
        BindResource(hint, TextBlock.ForegroundProperty, "TextMutedBrush");

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16,
            Children = { icon, hint }
        };
        panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("SelectedNode") { Converter = ObjectConverters.IsNull });
        return panel;
    }

    /// <summary>
    /// Builds the grid of parameter rows from GridParameters. Extended selection allows several
    /// rows to be selected, but only one item flows back through SelectedGridItem. Clipboard copy
    /// mode is None, so the built-in copy is turned off and copying goes through the context menu's
    /// Copy item.
    /// </summary>
    private GcsDataGrid CreateParameterGrid()
    {
        ParamsDataGrid = new GcsDataGrid
        {
            Name = "ParamsDataGrid",
            AutoGenerateColumns = false,
            CanUserResizeColumns = true,
            SelectionMode = DataGridSelectionMode.Extended,
            ClipboardCopyMode = DataGridClipboardCopyMode.None
        };
        ParamsDataGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("GridParameters"));
        ParamsDataGrid.Bind(DataGrid.SelectedItemProperty, new ReflectionBinding("SelectedGridItem") { Mode = BindingMode.TwoWay });
        // The opposite converter to the empty hint's, so the grid and the hint never show at the
        // same time.
        ParamsDataGrid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("SelectedNode") { Converter = ObjectConverters.IsNotNull });

        var copyItem = new MenuItem
        {
            Header = "Copy",
            HotKey = KeyGesture.Parse("Ctrl+C")
        };
        copyItem.Click += OnCopyClick;
        ParamsDataGrid.ContextMenu = new ContextMenu { Items = { copyItem } };

        // Star weights across the eight columns add up to 14.5 (2 + 1.5 + 1 + 1 + 1 + 1 + 3 + 4);
        // Name gets 2/14.5, about 14% of the grid's width, and Description 4/14.5, about 28%.
        ParamsDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Name",
            Binding = new ReflectionBinding("Name"),
            IsReadOnly = true,
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });
        // The value column has separate display and editing templates, so the grid swaps in the
        // editor control when a cell enters edit mode.
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(1.5, DataGridLengthUnitType.Star),
            Header = CreateValueHeader(),
            CellTemplate = CreateCellTemplate(CreateValueCell),
            CellEditingTemplate = CreateCellTemplate(CreateValueEditor)
        });
        // The header is enabled only while ShowWriteActions is true; the File header below uses
        // HasFileValues the same way.
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = CreateFilterHeader("Original", "IsOriginalFilterActive", "OriginalFilterBg", "ToggleOriginalFilterCommand", "ShowWriteActions",
                "클릭: Original과 다른 항목만 필터 (다시 클릭 시 해제)"),
            CellTemplate = CreateCellTemplate(CreateOriginalValueCell)
        });
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = CreateFilterHeader("File", "IsFileFilterActive", "FileFilterBg", "ToggleFileFilterCommand", "HasFileValues",
                "클릭: File과 다른 항목만 필터 (다시 클릭 시 해제)"),
            CellTemplate = CreateCellTemplate(CreateFileValueCell)
        });
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Default",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = CreateCellTemplate(CreateDefaultValueCell)
        });
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Units",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = CreateCellTemplate(CreateUnitsCell)
        });
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Options",
            Width = new DataGridLength(3, DataGridLengthUnitType.Star),
            CellTemplate = CreateCellTemplate(CreateOptionsCell)
        });
        ParamsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Description",
            Width = new DataGridLength(4, DataGridLengthUnitType.Star),
            CellTemplate = CreateCellTemplate(CreateDescriptionCell)
        });

        return ParamsDataGrid;
    }

    /// <summary>
    /// The template ignores its arguments and builds a new control for each cell, so the controls
    /// from build read the row item through the cell's inherited DataContext and must not be shared
    /// between cells.
    /// </summary>
    private static FuncDataTemplate<ParameterTreeNodeViewModel> CreateCellTemplate(Func<Control> build)
    {
        return new FuncDataTemplate<ParameterTreeNodeViewModel>((_, _) => build());
    }

    /// <summary>
    /// Unlike the filter headers, this button binds its own background to ValueFilterBg, and
    /// clicking it runs ShowAllFilterCommand.
    /// </summary>
    private static Button CreateValueHeader()
    {
        var header = CreateHeaderButton("Value");
        header.Bind(Button.CommandProperty, GridContextBinding("ShowAllFilterCommand"));
        header.Bind(Button.BackgroundProperty, GridContextBinding("ValueFilterBg"));
        ToolTip.SetTip(header, "클릭: 필터 해제 (전체 표시)");
        return header;
    }

    /// <summary>
    /// Stacks a background indicator under a transparent button in one Panel. The indicator is not
    /// hit-test visible, so clicks reach the button, and the button's transparency lets the
    /// indicator's bound background show through.
    /// </summary>
    private static Panel CreateFilterHeader(string text, string activePath, string backgroundPath, string commandPath, string enabledPath, string tip)
    {
        var indicator = new Border { IsHitTestVisible = false };
        // While the active flag is true the indicator gains the filter-on class, and the style
        // added in InitializeComponent then draws its 1.5 border.
        indicator.BindClass("filter-on", GridContextBinding(activePath), null);
        indicator.Bind(Border.BackgroundProperty, GridContextBinding(backgroundPath));

        var button = CreateHeaderButton(text);
        button.Background = Brushes.Transparent;
        button.Bind(Button.CommandProperty, GridContextBinding(commandPath));
        button.Bind(InputElement.IsEnabledProperty, GridContextBinding(enabledPath));
        ToolTip.SetTip(button, tip);

        return new Panel { Children = { indicator, button } };
    }

    /// <summary>
    /// The button stretches across the header so the whole header width is clickable; its text
    /// stays left-aligned.
    /// </summary>
    private static Button CreateHeaderButton(string text)
    {
        var button = new Button
        {
            Content = text,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            FontWeight = FontWeight.SemiBold,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        BindResource(button, Button.ForegroundProperty, "TextPrimaryBrush");
        return button;
    }

    /// <summary>
    /// Header content does not inherit a row's DataContext, so this binding walks up to the nearest
    /// DataGrid and reads the property from that grid's DataContext. For example,
    /// "IsFileFilterActive" becomes the path "DataContext.IsFileFilterActive" resolved on the
    /// ancestor grid.
    /// </summary>
    private static ReflectionBinding GridContextBinding(string path)
    {
        return new ReflectionBinding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        };
    }

    /// <summary>
    /// Binds the property to an observable of the resource, so it takes the value found under the
    /// key and follows it when the resource changes, instead of reading it once.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
