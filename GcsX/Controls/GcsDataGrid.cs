/*
 * Subclasses DataGrid but reports DataGrid as its style key, so the stock DataGrid theme and
 * styles apply to it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GcsX.Controls;

public class GcsDataGrid : DataGrid
{
    protected override Type StyleKeyOverride => typeof(DataGrid);
}
