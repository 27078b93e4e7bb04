using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace GcsX.Views;

public partial class LogAnalysisWindow : Window
{
    private partial class XamlClosure_12
    {
        /// <summary>
        /// Builds a single list card. It returns the root Border after every element has had
        /// EndInit.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
            {
                var extension = new DynamicResourceExtension(resourceKey);
                // The extension reads the target property while it builds the binding, so it must
                // be set before ProvideValue. Clearing it afterwards keeps a later call from
                // seeing a stale property.
                context.ProvideTargetProperty = property;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            void BindPath(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo propertyInfo)
            {
                // The accessor works through INotifyPropertyChanged, so the bound item must raise
                // PropertyChanged for the text and colour to update after the first read.
                var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(propertyInfo, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = property;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            context.IntermediateRoot = new Border();
            var root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();

            // Card frame
            var container = (Border)root;
            // Every PushParent here is matched by a PopParent in reverse order, each before that
            // element's EndInit. The shared context's parent stack must be back to empty when
            // Build_7 returns.
            context.PushParent(container);
            // Dynamic resources follow theme changes at runtime, unlike values set once.
            BindResource(container, Border.BackgroundProperty, "SurfaceAltBrush");
            BindResource(container, Border.BorderBrushProperty, "PanelBorderBrush");
            container.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            container.CornerRadius = new CornerRadius(6d, 6d, 6d, 6d);
            container.Padding = new Thickness(10d, 8d, 10d, 8d);
            // The bottom margin alone spaces stacked cards 6 units apart without a gap above the
            // first card.
            container.Margin = new Thickness(0d, 0d, 0d, 6d);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            container.Child = grid;
            context.PushParent(grid);
            // The Auto column takes only the glyph's width. The Star column gets the rest of the
            // card's width for the text.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
            };

            // Left column: leading glyph
            var glyph = new TextBlock();
            ((ISupportInitialize)glyph).BeginInit();
            // Each child is attached to its parent before its bindings are made, so dynamic
            // resource lookups can resolve through the tree.
            grid.Children.Add(glyph);
            context.PushParent(glyph);
            Grid.SetColumn(glyph, 0);
            BindPath(glyph, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.jsp());
            glyph.FontSize = 14d;
            glyph.Margin = new Thickness(0d, 0d, 10d, 0d);
            BindPath(glyph, TextBlock.ForegroundProperty, CompiledAvaloniaXaml.XamlIlHelpers.jsr());
            // Top alignment keeps the glyph level with the heading when the detail wraps onto more
            // lines.
            glyph.VerticalAlignment = VerticalAlignment.Top;
            context.PopParent();
            ((ISupportInitialize)glyph).EndInit();

            // Right column: text stack
            var textStack = new StackPanel();
            ((ISupportInitialize)textStack).BeginInit();
            grid.Children.Add(textStack);
            context.PushParent(textStack);
            Grid.SetColumn(textStack, 1);
            textStack.Spacing = 2d;

            var headerRow = new StackPanel();
            ((ISupportInitialize)headerRow).BeginInit();
            textStack.Children.Add(headerRow);
            context.PushParent(headerRow);
            headerRow.Orientation = Orientation.Horizontal;
            headerRow.Spacing = 8d;

            var heading = new TextBlock();
            ((ISupportInitialize)heading).BeginInit();
            headerRow.Children.Add(heading);
            context.PushParent(heading);
            BindPath(heading, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.jsu());
            heading.FontSize = 11d;
            heading.FontWeight = FontWeight.Bold;
            // This uses the same binding path as the glyph's foreground, so the icon and heading
            // always share a colour.
            BindPath(heading, TextBlock.ForegroundProperty, CompiledAvaloniaXaml.XamlIlHelpers.jsr());
            context.PopParent();
            ((ISupportInitialize)heading).EndInit();

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            headerRow.Children.Add(title);
            context.PushParent(title);
            BindPath(title, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.jsx());
            title.FontSize = 11d;
            BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            title.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            context.PopParent();
            ((ISupportInitialize)headerRow).EndInit();

            var detail = new TextBlock();
            ((ISupportInitialize)detail).BeginInit();
            textStack.Children.Add(detail);
            context.PushParent(detail);
            BindPath(detail, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.jta());
            detail.FontSize = 10d;
            BindResource(detail, TextBlock.ForegroundProperty, "TextMutedBrush");
            detail.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)detail).EndInit();

            context.PopParent();
            ((ISupportInitialize)textStack).EndInit();

            context.PopParent();
            ((ISupportInitialize)grid).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
