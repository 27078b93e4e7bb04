/*
 * Builds, in code, the name and value cells of a parameter grid, and moves keyboard focus into the
 * value editor. The name cell shows a folder or gear glyph, chosen by the row's IsParameter flag,
 * followed by its Name. The value cell shows ValueText on ValueBackground, with a warning glyph
 * when IsOutOfRange is set. The editor writes ValueText back and is read-only unless the enclosing
 * DataGrid's context reports IsConnected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GcsX.Models;

namespace GcsX.Views;

public partial class ParametersControl : UserControl
{
    private void FocusAndSelectTextBox(bool clearText = false, Key typedKey = Key.None)
    {
        // Posted to the UI dispatcher so it runs after the current input handling, once the editor
        // TextBox for the selected row can be found. If no box is found, nothing happens.
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            var tb = GetTextBoxForSelectedItem();
            if (tb != null)
            {
                tb.Focus();
                // With clearText the box is emptied and left with the caret in an empty field.
                // Otherwise a typed key that maps to a character replaces the text: typing 5
                // leaves "5" with the caret at index 1.
                if (clearText)
                {
                    tb.Text = string.Empty;
                    return;
                }
                // F2 and Enter open the editor without typing anything, so they skip character
                // mapping and fall through to SelectAll, as do keys that map to no character.
                if (typedKey != Key.F2 && typedKey != Key.Enter)
                {
                    string? c = GetCharacterFromKey(typedKey);
                    if (c != null)
                    {
                        tb.Text = c;
                        tb.CaretIndex = c.Length;
                        return;
                    }
                }
                tb.SelectAll();
            }
        });
    }

    private Control BuildParameterNodeTemplate()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0),
            Background = Brushes.Transparent
        };
        // Registering for both Direct and Bubble lets presses on the panel itself and on its child
        // text blocks reach the handler.
        panel.AddHandler(PointerPressedEvent, OnParameterNodePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var folderIcon = new TextBlock
        {
            Text = "📁",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        // The two icon bindings use the same flag, one negated, so exactly one icon shows per row.
        folderIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsParameter"));
        // A resource observable keeps the brush in step when the theme resources change.
        folderIcon.Bind(TextBlock.ForegroundProperty, folderIcon.GetResourceObservable("TextMutedBrush"));
        panel.Children.Add(folderIcon);

        var parameterIcon = new TextBlock
        {
            Text = "⚙\uFE0F",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        parameterIcon.Bind(Visual.IsVisibleProperty, new Binding("IsParameter"));
        parameterIcon.Bind(TextBlock.ForegroundProperty, parameterIcon.GetResourceObservable("AccentBrush"));
        panel.Children.Add(parameterIcon);

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));
        panel.Children.Add(nameText);

        return panel;
    }

    private Control BuildParameterValueTemplate()
    {
        var border = new Border
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        border.Bind(Border.BackgroundProperty, new Binding("ValueBackground"));

        var dock = new DockPanel();
        border.Child = dock;

        var warningIcon = new TextBlock
        {
            Text = "⚠",
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(2, 0, 2, 0)
        };
        // Docked right and added before valueText, so the glyph sits at the far edge and the text,
        // as the last child, fills the remaining width.
        DockPanel.SetDock(warningIcon, Dock.Right);
        warningIcon.Bind(TextBlock.ForegroundProperty, warningIcon.GetResourceObservable("WarningAmberFg"));
        warningIcon.Bind(Visual.IsVisibleProperty, new Binding("IsOutOfRange"));
        warningIcon.Bind(ToolTip.TipProperty, new Binding("RangeWarningText"));
        dock.Children.Add(warningIcon);

        var valueText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(2, 0, 2, 0)
        };
        valueText.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("AccentCyanFg"));
        dock.Children.Add(valueText);

        return border;
    }

    private Control BuildParameterValueEditorTemplate()
    {
        var textBox = new TextBox();
        // TwoWay pushes edits back into the row's ValueText.
        textBox.Bind(TextBox.TextProperty, new Binding("ValueText") { Mode = BindingMode.TwoWay });
        textBox.Bind(TemplatedControl.ForegroundProperty, textBox.GetResourceObservable("AccentCyanFg"));
        textBox.Bind(TemplatedControl.BackgroundProperty, new Binding("ValueBackground"));
        textBox.BorderThickness = new Thickness(0);
        // A fixed height of 24 with MinHeight 0 overrides the TextBox's default minimum so the
        // editor fits inside the row.
        textBox.Height = 24;
        textBox.MinHeight = 0;
        textBox.VerticalAlignment = VerticalAlignment.Center;
        textBox.VerticalContentAlignment = VerticalAlignment.Center;
        textBox.Padding = new Thickness(4, 2, 4, 2);
        // Looks up the nearest DataGrid ancestor and negates its DataContext.IsConnected, so
        // values can be edited only while connected.
        textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("!DataContext.IsConnected")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        });
        // Both routing strategies are registered so key presses reach OnValueTextBoxKeyDown
        // whether raised on the box or bubbled from its inner parts.
        textBox.AddHandler(KeyDownEvent, OnValueTextBoxKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return textBox;
    }
}
