/*
 * Creates the parameters control. After loading the markup, the constructor hooks the grid's
 * edit-start, key and double-tap events, adds a key handler on the whole control, and re-runs
 * UpdateDetailHost on each DataContext change. The Create methods are parameterless factories that
 * each return one cell control. Some delegate to a Build method; others build a template with no
 * data item.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace GcsX.Views;

/// <summary>
/// Constructor and the cell builders InitializeComponent (AboutDialog.axaml.cs) asks for. Bindings
/// resolve against an IParametersViewModel (MainViewModel or LogParametersViewModel) and, in the
/// grid and tree, against each ParameterTreeNodeViewModel row.
/// </summary>
public partial class ParametersControl : UserControl
{
    public ParametersControl()
    {
        InitializeComponent();
        ParamsDataGrid.BeginningEdit += OnParamsGridBeginningEdit;
        ParamsDataGrid.KeyDown += OnParamsDataGridKeyDown;
        ParamsDataGrid.DoubleTapped += OnParamsDataGridDoubleTapped;
        // A bubbling handler on the control sees key presses from any child that leaves them
        // unhandled, not just from the grid.
        AddHandler(KeyDownEvent, OnUserControlKeyDown, RoutingStrategies.Bubble);
        DataContextChanged += UpdateDetailHost;
    }

    /// <summary>The shared DataGrid look (Styles/DataGridStyles.axaml).</summary>
    private static IStyle LoadSharedStyles() =>
        new StyleInclude(new Uri("avares://GcsX/")) { Source = new Uri("avares://GcsX/Styles/DataGridStyles.axaml") };

    private Control CreateTreeNodeContent() => BuildParameterNodeTemplate();

    private Control CreateValueCell() => BuildParameterValueTemplate();

    private Control CreateValueEditor() => BuildParameterValueEditorTemplate();

    /// <summary>
    /// The null-forgiving operator asserts that the template always yields a control.
    /// </summary>
    private Control CreateOriginalValueCell() => CreateOriginalValueCellTemplate().Build(null)!;

    private Control CreateFileValueCell() => CreateFileValueCellTemplate().Build(null)!;

    /// <summary>
    /// One small-text builder serves both this column and the options column; only the bound
    /// property name differs.
    /// </summary>
    private static Control CreateDefaultValueCell() => CreateSmallTextCellTemplate("DefaultVal").Build(null)!;

    private static Control CreateUnitsCell() => CreateUnitsCellTemplate().Build(null)!;

    private static Control CreateOptionsCell() => CreateSmallTextCellTemplate("OptionsText").Build(null)!;

    private Control CreateDescriptionCell() => BuildDescriptionCell();
}
