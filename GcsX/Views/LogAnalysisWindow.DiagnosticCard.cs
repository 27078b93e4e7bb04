/*
 * Builds the diagnostic card control tree for the log analysis window in code. The tree is a
 * bordered frame holding a two-column grid, with a glyph on the left and a stack of category,
 * message and detail text on the right. The glyph and text content come from path bindings against
 * the card's data context, while the frame and text brushes follow theme resources. Each element
 * is wrapped in a BeginInit/EndInit pair, nested so that children end before their parents, and
 * the root Border is returned.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Views;

public partial class LogAnalysisWindow : Window
{
    private partial class DiagnosticCardTemplate
    {
        /// <summary>
        /// Each call creates a fresh Border tree, so every templated item gets its own controls,
        /// and none are shared between cards.
        /// </summary>
        public static object BuildDiagnosticCard(IServiceProvider serviceProvider)
        {
            void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
            {
                // The resource observable pushes a new value whenever the resource under that key
                // changes, so a theme switch restyles existing cards without rebuilding them.
                target.Bind(property, target.GetResourceObservable(resourceKey));
            }

            // The paths name members of the LogDiagnosticItem the card is templated on.
            void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
            {
                // A Binding given only a path takes the element's DataContext as its source, which
                // each element inherits from the card.
                target.Bind(property, new Binding(path));
            }

            var root = new Border();
            ((ISupportInitialize)root).BeginInit();

            // Card frame
            var container = root;
            BindResource(container, Border.BackgroundProperty, "SurfaceAltBrush");
            BindResource(container, Border.BorderBrushProperty, "PanelBorderBrush");
            container.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            container.CornerRadius = new CornerRadius(6d, 6d, 6d, 6d);
            container.Padding = new Thickness(10d, 8d, 10d, 8d);
            container.Margin = new Thickness(0d, 0d, 0d, 6d);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            container.Child = grid;
            // The Auto column sizes to the glyph and the Star column takes the remaining width, so
            // the text column shrinks and grows with the card.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
            };

            // Left column: leading glyph
            var glyph = new TextBlock();
            ((ISupportInitialize)glyph).BeginInit();
            grid.Children.Add(glyph);
            Grid.SetColumn(glyph, 0);
            BindPath(glyph, TextBlock.TextProperty, "Icon");
            glyph.FontSize = 14d;
            glyph.Margin = new Thickness(0d, 0d, 10d, 0d);
            // The glyph and the category heading share the same Color binding, so both take the
            // same colour.
            BindPath(glyph, TextBlock.ForegroundProperty, "Color");
            glyph.VerticalAlignment = VerticalAlignment.Top;
            ((ISupportInitialize)glyph).EndInit();

            // Right column: text stack
            var textStack = new StackPanel();
            ((ISupportInitialize)textStack).BeginInit();
            grid.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);
            textStack.Spacing = 2d;

            var headerRow = new StackPanel();
            ((ISupportInitialize)headerRow).BeginInit();
            textStack.Children.Add(headerRow);
            // The header row places the Category heading to the left of the Message text, 8 units
            // apart.
            headerRow.Orientation = Orientation.Horizontal;
            headerRow.Spacing = 8d;

            var heading = new TextBlock();
            ((ISupportInitialize)heading).BeginInit();
            headerRow.Children.Add(heading);
            BindPath(heading, TextBlock.TextProperty, "Category");
            heading.FontSize = 11d;
            heading.FontWeight = FontWeight.Bold;
            BindPath(heading, TextBlock.ForegroundProperty, "Color");
            ((ISupportInitialize)heading).EndInit();

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            headerRow.Children.Add(title);
            BindPath(title, TextBlock.TextProperty, "Message");
            title.FontSize = 11d;
            BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            title.TextWrapping = TextWrapping.Wrap;
            ((ISupportInitialize)title).EndInit();

            ((ISupportInitialize)headerRow).EndInit();

            // Detail is added to the vertical text stack after the header row, so it appears
            // underneath it, 2 units lower, in smaller muted text.
            var detail = new TextBlock();
            ((ISupportInitialize)detail).BeginInit();
            textStack.Children.Add(detail);
            BindPath(detail, TextBlock.TextProperty, "Detail");
            detail.FontSize = 10d;
            BindResource(detail, TextBlock.ForegroundProperty, "TextMutedBrush");
            detail.TextWrapping = TextWrapping.Wrap;
            ((ISupportInitialize)detail).EndInit();

            ((ISupportInitialize)textStack).EndInit();

            ((ISupportInitialize)grid).EndInit();

            ((ISupportInitialize)root).EndInit();
            // The root is returned only after every EndInit has run, innermost first.
            return root;
        }
    }
}
