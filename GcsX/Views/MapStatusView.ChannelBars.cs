/*
 * Builds Avalonia controls in code for a row of channel bars. Each cell is a fixed-size two-row
 * grid: a coloured bar grows upward from a shared baseline, carries a rotated channel label, and
 * has the Model.Sats value below it. The colour, height and text all come from bindings resolved
 * against whatever data context the cell receives. A separate builder returns the horizontal panel
 * that lines the cells up side by side.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace GcsX.Views;

public partial class MapStatusView : UserControl
{
    private partial class ChannelBarTemplates
    {
        /// <summary>
        /// Returns a new control tree on every call, so each data item gets its own cell and
        /// bindings.
        /// </summary>
        public static object BuildChannelCell(IServiceProvider serviceProvider)
        {
            // The 78-high root splits into a star row and an auto row. The sats text is 12 high
            // with a 1 top margin, so the auto row takes 13, leaving 65 for the star row that
            // holds the 64-high bar area.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                },
                Width = 12.0,
                Height = 78.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Bottom,
            };

            // Bottom alignment here and on the bar keeps every bar's base on the same line, so
            // bars differ only in how far up they reach.
            var barGrid = new Grid
            {
                Height = 64.0,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            Grid.SetRow(barGrid, 0);
            root.Children.Add(barGrid);

            // Only the top corners are rounded, so the base stays square. ClipToBounds keeps the
            // rotated label from drawing outside a short bar.
            var bar = new Border
            {
                CornerRadius = new CornerRadius(1.0, 1.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 10.0,
                ClipToBounds = true,
            };
            // Both paths are relative to the cell's data context: the colour from ProtocolColor
            // and the height from the nested View.BarHeight.
            bar.Bind(Border.BackgroundProperty, new Binding("ProtocolColor"));
            bar.Bind(Layoutable.HeightProperty, new Binding("View.BarHeight"));
            barGrid.Children.Add(bar);

            // RenderTransform applies after layout, so the label is measured unrotated and then
            // turned 90 degrees around its centre.
            var channelText = new TextBlock
            {
                FontSize = 7.0,
                Foreground = new ImmutableSolidColorBrush(4278190080),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                RenderTransform = new RotateTransform { Angle = 90.0 },
            };
            channelText.Bind(TextBlock.TextProperty, new Binding("Channel"));
            // Placing the label inside the Border puts it under the bar's clipping and colour.
            bar.Child = channelText;

            var satsText = new TextBlock
            {
                FontSize = 7.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 12.0,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
            };
            Grid.SetRow(satsText, 1);
            satsText.Bind(TextBlock.TextProperty, new Binding("Model.Sats"));
            // The brush comes from a resource observable, so the text follows changes to
            // TextMutedBrush instead of keeping a fixed colour.
            satsText.Bind(TextBlock.ForegroundProperty, satsText.GetResourceObservable("TextMutedBrush"));
            root.Children.Add(satsText);

            return root;
        }

        /// <summary>
        /// Horizontal with zero spacing, so the 12-wide cells sit flush. Template priority lets a
        /// local value set on the panel still take precedence.
        /// </summary>
        public static object BuildChannelBarsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 0.0, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// This builds the same channel cell as BuildChannelCell. Any change to one should be made in both
        /// so that the bars look the same.
        /// </summary>
        public static object BuildSecondChannelCell(IServiceProvider serviceProvider)
        {
            // Uses the same 78/65/13 row split and the same sizes as the first cell.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                },
                Width = 12.0,
                Height = 78.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Bottom,
            };

            var barGrid = new Grid
            {
                Height = 64.0,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            Grid.SetRow(barGrid, 0);
            root.Children.Add(barGrid);

            var bar = new Border
            {
                CornerRadius = new CornerRadius(1.0, 1.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 10.0,
                ClipToBounds = true,
            };
            // Binds the same paths as the first cell, so one data item can feed either template.
            bar.Bind(Border.BackgroundProperty, new Binding("ProtocolColor"));
            bar.Bind(Layoutable.HeightProperty, new Binding("View.BarHeight"));
            barGrid.Children.Add(bar);

            var channelText = new TextBlock
            {
                FontSize = 7.0,
                Foreground = new ImmutableSolidColorBrush(4278190080),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                RenderTransform = new RotateTransform { Angle = 90.0 },
            };
            channelText.Bind(TextBlock.TextProperty, new Binding("Channel"));
            bar.Child = channelText;

            var satsText = new TextBlock
            {
                FontSize = 7.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 12.0,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
            };
            Grid.SetRow(satsText, 1);
            satsText.Bind(TextBlock.TextProperty, new Binding("Model.Sats"));
            satsText.Bind(TextBlock.ForegroundProperty, satsText.GetResourceObservable("TextMutedBrush"));
            root.Children.Add(satsText);

            return root;
        }
    }
}
