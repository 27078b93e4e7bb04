/*
 * Builds the item visuals for the assistant view's lists in code: a model entry with its name and
 * description, a five-column script row, a one-line problem message, and a horizontal panel for
 * pasted images. Each builder returns a new control whose text and state come from reflection
 * bindings resolved against the data item it is given. Colors come from resource observables, so
 * they update when the named resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Views;

public partial class AiAssistantView : UserControl
{
    private partial class ListTemplates
    {
        public static object BuildModelItem(System.IServiceProvider provider)
        {
            var panel = new StackPanel();
            panel.Spacing = 2.0;
            panel.Margin = new Thickness(2, 4, 2, 4);

            var title = new TextBlock();
            panel.Children.Add(title);
            // ReflectionBinding looks up "DisplayName" by name at runtime, so renaming that
            // property on the item breaks the binding without any compile error; the same holds
            // for every binding path in this class.
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
            title.FontSize = 11.0;

            var description = new TextBlock();
            panel.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextMutedBrush"));
            description.FontSize = 9.0;
            description.TextWrapping = TextWrapping.Wrap;
            // Wrapping is paired with a width cap so that long descriptions grow downward into
            // extra lines instead of widening the list.
            description.MaxWidth = 260;

            return panel;
        }

        public static object BuildScriptRow(System.IServiceProvider provider)
        {
            var grid = new Grid();
            // Name is the only star column, so it takes the width left after the checkbox and the
            // three value columns, and it is the one that shrinks and shows an ellipsis when space
            // runs out.
            grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto");
            grid.Margin = new Thickness(0, 1, 0, 1);

            var select = new CheckBox();
            grid.Children.Add(select);
            Grid.SetColumn(select, 0);
            // TwoWay mode writes checkbox toggles back to IsSelected, and the box can only be
            // toggled while CanApply is true.
            select.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsSelected") { Mode = BindingMode.TwoWay });
            select.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanApply"));
            select.Margin = new Thickness(0, 0, 4, 0);
            select.MinWidth = 0;

            var name = new TextBlock();
            grid.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            name.FontSize = 11.0;
            name.FontFamily = new FontFamily("Consolas, monospace");
            name.Classes.Add("scriptname");
            // The leading "!" negates IsKnown, so the "missing" class is set only when the script
            // name is not known, which lets styles mark it.
            name.BindClass("missing", new ReflectionBinding("!IsKnown"), null);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var current = new TextBlock();
            grid.Children.Add(current);
            Grid.SetColumn(current, 2);
            current.Bind(TextBlock.TextProperty, new ReflectionBinding("CurrentText"));
            current.FontSize = 11.0;
            // Each row is its own Grid, so Auto columns size per row; these minimum widths help
            // short values in different rows line up.
            current.MinWidth = 52;
            current.HorizontalAlignment = HorizontalAlignment.Right;
            current.TextAlignment = TextAlignment.Right;
            current.Bind(TextBlock.ForegroundProperty, current.GetResourceObservable("TextMutedBrush"));
            current.VerticalAlignment = VerticalAlignment.Center;

            var newValue = new TextBlock();
            grid.Children.Add(newValue);
            Grid.SetColumn(newValue, 3);
            newValue.Bind(TextBlock.TextProperty, new ReflectionBinding("NewText"));
            newValue.FontSize = 11.0;
            newValue.MinWidth = 60;
            newValue.HorizontalAlignment = HorizontalAlignment.Right;
            newValue.TextAlignment = TextAlignment.Right;
            newValue.Margin = new Thickness(8, 0, 8, 0);
            newValue.Classes.Add("scriptnew");
            // The "scriptnew" class is always present, and "inert" is added only when IsUnchanged
            // is true.
            newValue.BindClass("inert", new ReflectionBinding("IsUnchanged"), null);
            newValue.VerticalAlignment = VerticalAlignment.Center;

            var status = new TextBlock();
            grid.Children.Add(status);
            Grid.SetColumn(status, 4);
            status.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
            status.FontSize = 10.0;
            status.MinWidth = 96;
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("TextMutedBrush"));
            status.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }

        public static object BuildScriptProblem(System.IServiceProvider provider)
        {
            var text = new TextBlock();
            // A binding with no path uses the data item itself, so the problem item is shown
            // directly as the text.
            text.Bind(TextBlock.TextProperty, new ReflectionBinding());
            text.FontSize = 10.0;
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("AccentAmberFg"));
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }

        public static object BuildPastedImagesPanel(System.IServiceProvider provider)
        {
            var panel = new StackPanel();
            // Template priority ranks below local values, so a value set directly on the panel
            // overrides this orientation and spacing.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 6.0, BindingPriority.Template);
            return panel;
        }
    }
}
