/*
 * Code-behind for a parameter grid view. It turns keyboard and pointer input into grid editing,
 * copying cells to the clipboard, fitting a column's width to its content, filling the edit value
 * from the original or file value, opening a parameter's documentation page in the browser, and a
 * Ctrl+S write of modified values. Most handlers look up the same DataGrid by the name
 * "ParamsDataGrid" and act on its selected item or on the ParameterTreeNodeViewModel bound to the
 * sender. Key-started edits call BeginEdit first and then post the editor setup to the dispatcher,
 * so the editor TextBox exists before it is searched for.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GcsX.Controls;
using GcsX.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace GcsX.Views;

public partial class ParametersControl : UserControl
{
    // A single click only selects the row; editing by pointer needs a double-click.
    private void OnParamsGridBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Only pointer-started edits are filtered. A first click (ClickCount 1) is cancelled and a
        // double-click passes; edits started from the keyboard through BeginEdit carry other event
        // args and are never cancelled here.
        if (e.EditingEventArgs is PointerPressedEventArgs p && p.ClickCount < 2)
        {
            e.Cancel = true;
        }
    }

    // Key => character string used to seed an in-place editor (digits, minus sign, decimal point).
    private string? GetCharacterFromKey(Key key)
    {
        // Plus keys are not mapped, so OemPlus or Add start an edit but return null here, and the
        // posted editor setup then selects all the existing text instead of replacing it.
        return key switch
        {
            Key.D0 or Key.NumPad0 => "0",
            Key.D1 or Key.NumPad1 => "1",
            Key.D2 or Key.NumPad2 => "2",
            Key.D3 or Key.NumPad3 => "3",
            Key.D4 or Key.NumPad4 => "4",
            Key.D5 or Key.NumPad5 => "5",
            Key.D6 or Key.NumPad6 => "6",
            Key.D7 or Key.NumPad7 => "7",
            Key.D8 or Key.NumPad8 => "8",
            Key.D9 or Key.NumPad9 => "9",
            Key.OemMinus or Key.Subtract => "-",
            Key.OemPeriod or Key.Decimal => ".",
            _ => null
        };
    }


    /// <summary>
    /// Handles three cases in order: Ctrl+C copies when no editor has focus, Enter or Escape inside
    /// an editor returns focus to the grid, and otherwise a set of keys opens the selected row for
    /// editing.
    /// </summary>
    private void OnParamsDataGridKeyDown(object? sender, KeyEventArgs e)
    {
        // ... ctrl+c: copy parameters for the selected row(s) ...
        if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Source is not TextBox)
        {
            // Ctrl+C typed inside a TextBox is excluded by the Source check, so an open editor
            // keeps its own text copy.
            CopySelectedToClipboard();
            e.Handled = true;
            return;
        }

        // Leave an open edit with Enter/Escape by moving focus back to the DataGrid.
        if (e.Source is TextBox)
        {
            // Any other key typed in the editor returns unhandled, so the TextBox processes it
            // normally.
            if (e.Key is Key.Enter or Key.Escape)
            {
                (sender as DataGrid)?.Focus();
                e.Handled = true;
            }
            return;
        }

        // Enter or begin edit (MP replicate)
        bool shouldBeginEdit = false;
        bool clearText = false;

        // Only the keys listed below start an edit; any other key leaves shouldBeginEdit false and
        // the event unhandled.
        switch (e.Key)
        {
            case Key.F2:
                shouldBeginEdit = true;
                break;
            case Key.Return:
                shouldBeginEdit = true;
                break;
            case Key.Back:
                shouldBeginEdit = true;
                clearText = true; // Backspace starts edit and clears text
                break;
            case Key.D0:
            case Key.NumPad0:
            case Key.D1:
            case Key.NumPad1:
            case Key.D2:
            case Key.NumPad2:
            case Key.D3:
            case Key.NumPad3:
            case Key.D4:
            case Key.NumPad4:
            case Key.D5:
            case Key.NumPad5:
            case Key.D6:
            case Key.NumPad6:
            case Key.D7:
            case Key.NumPad7:
            case Key.D8:
            case Key.NumPad8:
            case Key.D9:
            case Key.NumPad9:
            case Key.OemMinus:
            case Key.Subtract:
            case Key.OemPlus:
            case Key.Add:
            case Key.OemPeriod:
            case Key.Decimal:
                shouldBeginEdit = true;
                break;
        }

        if (shouldBeginEdit)
        {
            if (ParamsDataGrid is DataGrid dg)
            {
                dg.BeginEdit();

                // Key and clear flag are copied into locals that the posted callback captures.
                var typedKey = e.Key;
                var shouldClear = clearText;

                // MP replicate logic: clear and focus, handle typing
                Dispatcher.UIThread.Post(() =>
                {
                    // This runs later, after the BeginEdit call, so the editing TextBox can be
                    // looked up in the selected row; if none is found, nothing happens.
                    var textBox = GetTextBoxForSelectedItem();
                    if (textBox != null)
                    {
                        textBox.Focus();

                        if (shouldClear)
                        {
                            textBox.Text = string.Empty;
                        }
                        else
                        {
                            // Character - replace text with the typed character and put cursor at end
                            if (typedKey != Key.F2 && typedKey != Key.Return)
                            {
                                var ch = GetCharacterFromKey(typedKey);
                                if (ch != null)
                                {
                                    // Example: pressing NumPad7 on a row showing 12.5 replaces the
                                    // text with "7" and sets the caret to index 1, so further
                                    // digits append after it.
                                    textBox.Text = ch;
                                    textBox.CaretIndex = ch.Length;
                                }
                                else
                                {
                                    textBox.SelectAll();
                                }
                            }
                            else
                            {
                                textBox.SelectAll();
                            }
                        }
                    }
                }, DispatcherPriority.Input);

                // Handled only when an edit was actually begun, so the grid does not also act on
                // the same key.
                e.Handled = true;
            }
        }
    }

    private TextBox? GetTextBoxForSelectedItem()
    {
        // Returns null when the grid is not found or has no selection.
        var dg = this.FindControl<DataGrid>("ParamsDataGrid");
        if (dg?.SelectedItem == null) return null;

        // Searches the grid's visual rows for the one bound to the selected item and takes the
        // first TextBox inside it; if no such row is in the visual tree, the result is null.
        var row = dg.GetVisualDescendants()
            .OfType<DataGridRow>()
            .FirstOrDefault(r => r.DataContext == dg.SelectedItem);

        return row?.FindDescendantOfType<TextBox>();
    }

    // Double-click a column header -> fit that single column's width to its content.
    // The owning column is read off the header.
    private void OnParamsDataGridDoubleTapped(object? sender, RoutedEventArgs e)
    {
        Visual? visual = e.Source as Visual;
        DataGridColumnHeader? header = null;
        // Walks up the Parent chain from the tapped element; double-taps on cells never meet a
        // header and return without changing anything.
        while (visual != null)
        {
            if (visual is DataGridColumnHeader h)
            {
                header = h;
                break;
            }
            visual = visual.Parent as Visual;
        }
        if (header == null) return;

        DataGridColumn? column = GetOwningColumn(header);
        if (column == null) return;

        // Auto width sizes the column to its content.
        column.Width = DataGridLength.Auto;
        e.Handled = true;
    }

    private DataGridColumn? GetOwningColumn(DataGridColumnHeader header)
    {
        // Reads OwningColumn by reflection, public or not; if the property is missing or its value
        // is not a DataGridColumn, null is returned and the caller does nothing.
        return typeof(DataGridColumnHeader)
            .GetProperty("OwningColumn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(header) as DataGridColumn;
    }

    // Double-click OriginalValue -> copy it into ValueText ("Copy Original to Edit").
    private void OnOriginalValueDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Copying is blocked only when the view model is an IParametersViewModel with
        // ShowWriteActions false; any other DataContext lets the copy go ahead.
        if (DataContext is IParametersViewModel vm && !vm.ShowWriteActions)
            return;

        if (sender is Control control && control.DataContext is ParameterTreeNodeViewModel node)
        {
            node.ValueText = node.OriginalValueText;
        }
    }

    // Double-click "Copy File to Edit" -> copy the .param file value into ValueText.
    private void OnFileValueDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is IParametersViewModel vm && !vm.ShowWriteActions)
            return;

        if (sender is Control control && control.DataContext is ParameterTreeNodeViewModel node)
        {
            if (node.FileValue.HasValue)
            {
                // With no file value, ValueText is left as it is. The "R" format in the current
                // culture writes the value so it parses back the same, e.g. 0.1 becomes "0,1" in a
                // culture that uses a decimal comma.
                node.ValueText = node.FileValue.Value.ToString("R", System.Globalization.CultureInfo.CurrentCulture);
            }
        }
    }

    // Double-click Description -> open the upstream ArduCopter parameter web page.
    private void OnDescriptionDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control control && control.DataContext is ParameterTreeNodeViewModel node)
        {
            var name = node.FullPath;
            // Empty names and the name "All", in any case, open nothing.
            if (string.IsNullOrEmpty(name) || name.Equals("All", StringComparison.OrdinalIgnoreCase))
                return;

            // https://ardupilot.org/copter/docs/parameters.html#<name-lowercased,-_-as-->
            var slug = name.ToLowerInvariant().Replace('_', '-');
            // Example: the name "ATC_RAT_RLL_P" gives the anchor "atc-rat-rll-p".
            var url = "https://ardupilot.org/copter/docs/parameters.html#" + slug;
            try
            {
                // Windows opens the address through shell execute, macOS through "open", and any
                // other OS through "xdg-open"; a launch failure is swallowed, so nothing opens and
                // no error is shown.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    System.Diagnostics.Process.Start("open", url);
                else
                    System.Diagnostics.Process.Start("xdg-open", url);
            }
            catch (Exception)
            {
                // Ignore browser launch failures
            }
        }
    }

    // MP behavior: Commit on Enter, sort order kept, and move to next parameter row on sorted list
    private void OnValueTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            if (sender is TextBox textBox)
            {
                e.Handled = true; // consume so DataGrid does not move currency and drop the edit

                // Set to float precision 4 if possible (MP logic)
                if (float.TryParse(textBox.Text, out var val))
                {
                    // Parsing and formatting both use the current culture. Example: "1.234567"
                    // becomes "1.2346", "10" stays "10", and text that does not parse is left
                    // unchanged.
                    textBox.Text = val.ToString("0.####");
                }

                // Move to next parameter row on sorted list
                var dg = this.FindControl<DataGrid>("ParamsDataGrid");
                if (dg != null)
                {
                    // Moving to the next row needs an ItemsSource that implements IList; otherwise
                    // only the value rounding above happens.
                    var items = dg.ItemsSource as System.Collections.IList;
                    if (items != null)
                    {
                        var currentVM = textBox.DataContext as ParameterTreeNodeViewModel;
                        if (currentVM != null)
                        {
                            var index = items.IndexOf(currentVM);
                            // Example: with 5 items and the edited node at index 2, index 3 is
                            // selected and scrolled into view; at index 4 focus just returns to
                            // the grid; a node not in the list (-1) changes nothing.
                            if (index >= 0 && index < items.Count - 1)
                            {
                                var nextVM = items[index + 1] as ParameterTreeNodeViewModel;
                                dg.SelectedItem = nextVM;
                                dg.ScrollIntoView(nextVM, null);
                                dg.Focus();
                            }
                            else if (index == items.Count - 1)
                            {
                                dg.Focus();
                            }
                        }
                    }
                }
            }
        }
    }

    private void OnParameterNodePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Pressing a node makes it the view model's SelectedNode, whatever the grid's own
        // selection is.
        if (sender is Control control && control.DataContext is ParameterTreeNodeViewModel node)
        {
            if (DataContext is IParametersViewModel vm)
            {
                vm.SelectedNode = node;
            }
        }
    }

    private void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        CopySelectedToClipboard();
    }

    // Copy the current column's cell text for the grid's selected row(s) to the clipboard,
    // one per line in selection order; copies just the current row when multiple aren't selected.
    private async void CopySelectedToClipboard()
    {
        var dg = this.FindControl<DataGrid>("ParamsDataGrid");
        if (dg?.SelectedItem is not ParameterTreeNodeViewModel)
            return;

        // With no current column, index 1 (the Value column in CellText's mapping) is used; the
        // index follows the order of Columns.
        var col = dg.CurrentColumn != null ? dg.Columns.IndexOf(dg.CurrentColumn) : 1;
        var selected = dg.SelectedItems.OfType<ParameterTreeNodeViewModel>().ToList();
        // If SelectedItems yields one node or none, the single SelectedItem is used. Example:
        // three rows selected with the Value column current gives three values joined by newlines.
        if (selected.Count <= 1)
        {
            if (dg.SelectedItem is ParameterTreeNodeViewModel only)
                selected = new List<ParameterTreeNodeViewModel> { only };
        }

        var text = string.Join(Environment.NewLine, selected.Select(vm => CellText(vm, col)));

        // Without a top-level clipboard, nothing is copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
            await clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Maps the column position to node text. Index 1 and any index not listed give ValueText, and
    /// a null result becomes an empty string. Column 6 gives the bitmask text, else the selected
    /// enum value (or ValueText when none is selected), else OptionsText.
    /// </summary>
    private static string CellText(ParameterTreeNodeViewModel vm, int col)
    {
        // 0=Name,1=Value,2=Original,3=Copy File to Edit,4=Default,5=Units,6=Options,7=Description.
        return col switch
        {
            0 => vm.FullPath,
            2 => vm.OriginalValueText,
            3 => vm.FileValueText,
            4 => vm.DefaultVal,
            5 => vm.Units,
            6 => vm.HasBitmaskOptions ? vm.SelectedBitmaskText
                : vm.HasEnumOptions ? (vm.SelectedOption?.Value ?? vm.ValueText)
                : vm.OptionsText,
            7 => vm.Description,
            _ => vm.ValueText
        } ?? string.Empty;
    }

    private void OnUserControlKeyDown(object? sender, KeyEventArgs e)
    {
        // The command runs only when CanExecute(null) is true; otherwise Ctrl+S stays unhandled
        // and keeps routing.
        if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (DataContext is IParametersViewModel vm && vm.WriteAllModifiedCommand != null)
            {
                if (vm.WriteAllModifiedCommand.CanExecute(null))
                {
                    vm.WriteAllModifiedCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }

    public void FocusSearchBox()
    {
        // Does nothing if no "GridSearchTextBox" is found.
        var searchBox = this.FindControl<TextBox>("GridSearchTextBox");
        searchBox?.Focus();
    }

    // Show the parameter detail panel for the main view model, or nothing otherwise.
    private void UpdateDetailHost(object? sender, EventArgs e)
    {
        // Each call builds a new ParameterDetailPanel bound to the MainViewModel, and clears the
        // host for any other DataContext.
        var detailHost = this.FindControl<ContentControl>("DetailHost");
        if (detailHost != null)
        {
            detailHost.Content = DataContext is MainViewModel mainVm
                ? new ParameterDetailPanel { DataContext = mainVm }
                : null;
        }
    }
}
