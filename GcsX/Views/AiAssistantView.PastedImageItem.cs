/*
 * Builds, in code, a 40-by-40 thumbnail for one pasted image: a rounded, clipped picture bound to
 * the item's ImageSource, with a small remove button overlaid at its top-right corner. Pressing
 * the picture calls OnPastedImageClick, and the button runs the removal command of the enclosing
 * ItemsControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GcsX.Views;

public partial class AiAssistantView : UserControl
{
    private Control BuildPastedImageItem()
    {
        var grid = new Grid
        {
            Width = 40,
            Height = 40
        };

        var border = new Border
        {
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Direct plus Bubble lets the handler fire whether the press hits the border itself or
        // bubbles up from the image inside it.
        border.AddHandler(InputElement.PointerPressedEvent, OnPastedImageClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var image = new Image();
        image.Bind(Image.SourceProperty, new ReflectionBinding("ImageSource"));
        // UniformToFill keeps the aspect ratio and overflows the 40-pixel box, and the border's
        // ClipToBounds crops that overflow.
        image.Stretch = Stretch.UniformToFill;
        border.Child = image;
        grid.Children.Add(border);

        var removeButton = new Button
        {
            Content = "✕"
        };
        // The item's own DataContext is the image entry, so the command is looked up on the
        // ancestor ItemsControl's DataContext instead.
        removeButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.RemovePastedImageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the item itself, telling the command which image to remove.
        removeButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        removeButton.Width = 12;
        removeButton.Height = 12;
        removeButton.Padding = new Thickness(0);
        removeButton.HorizontalAlignment = HorizontalAlignment.Right;
        removeButton.VerticalAlignment = VerticalAlignment.Top;
        removeButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        removeButton.VerticalContentAlignment = VerticalAlignment.Center;
        // ARGB value: black at alpha 0xB0, 176 of 255.
        removeButton.Background = new ImmutableSolidColorBrush(0xB0000000);
        // A resource observable keeps the glyph colour following TextPrimaryBrush when resources
        // change.
        removeButton.Bind(TemplatedControl.ForegroundProperty, removeButton.GetResourceObservable("TextPrimaryBrush"));
        removeButton.FontSize = 7;
        removeButton.CornerRadius = new CornerRadius(6);
        removeButton.Cursor = new Cursor(StandardCursorType.Hand);
        grid.Children.Add(removeButton);

        return grid;
    }
}
