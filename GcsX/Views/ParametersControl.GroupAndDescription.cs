/*
 * Builds per-item controls for the parameters view in code: a flat group button that calls the
 * list's group-selection command with its item, and a description cell that forwards double-taps
 * to OnDescriptionDoubleTapped.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class ParametersControl : UserControl
{
    private Control BuildGroupButton()
    {
        var button = new Button();

        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // The command lives on the enclosing ItemsControl's DataContext, not on the group item, so
        // this binding walks up to that ancestor.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectGroupCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the bound group itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("TextPrimaryBrush"));

        button.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        button.BorderThickness = new Thickness(0, 0, 0, 0);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(8, 4, 8, 4);

        return button;
    }

    private Control BuildDescriptionCell()
    {
        // A zero-alpha brush, rather than no background, keeps the whole cell hit-testable, so
        // double-taps in the blank space beside the text still register.
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Bubble lets taps that land on the child text block reach this handler.
        border.AddHandler(InputElement.DoubleTappedEvent, OnDescriptionDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(border, "Double click to open official ArduPilot documentation");

        var textBlock = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding("Description"));

        border.Child = textBlock;

        return border;
    }
}
