/*
 * Builds the data templates for the assistant's chat list in code rather than in markup. Each
 * message becomes a bubble whose alignment, style class and sender colour follow the item's IsUser
 * flag. A bubble holds an optional wrap of image thumbnails, selectable message text and a time.
 * AddChatConverters must fill Resources before any item is built, because FindConverter looks the
 * converters up by key each time a message control is created. All bindings are reflection-based,
 * so their property names are strings resolved against each item at run time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GcsX.Utils;

namespace GcsX.Views;

public partial class AiAssistantView : UserControl
{
    private void AddChatConverters()
    {
        Resources["ChatAlignmentConverter"] = new ChatAlignmentConverter();
        Resources["ChatBgConverter"] = new ChatBgConverter();
        Resources["ChatBorderConverter"] = new ChatBorderConverter();
        Resources["ChatSenderColorConverter"] = new ChatSenderColorConverter();
    }

    /// <summary>
    /// The `as` cast yields null when the key is absent or the resource is not a converter, and a
    /// binding with a null converter passes the raw value through.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

    private IDataTemplate CreateChatMessageTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildChatMessage());

    private IDataTemplate CreateDisplayNameTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildDisplayName());

    private Control BuildChatMessage()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };
        // The whole row moves left or right by IsUser, which carries the bubble inside it along.
        grid.Bind(HorizontalAlignmentProperty, new ReflectionBinding("IsUser")
        {
            Converter = FindConverter("ChatAlignmentConverter")
        });

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 2, 0, 2),
            BorderThickness = new Thickness(1)
        };
        bubble.Classes.Add("chat-bubble");
        // Adds or removes the "user" class as IsUser changes, so styles aimed at chat-bubble.user
        // can restyle only the user's bubbles.
        bubble.BindClass("user", new ReflectionBinding("IsUser"), null);
        grid.Children.Add(bubble);

        var content = new StackPanel { Spacing = 3 };
        bubble.Child = content;

        var sender = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold
        };
        sender.Bind(TextBlock.TextProperty, new ReflectionBinding("Sender"));
        sender.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("IsUser")
        {
            Converter = FindConverter("ChatSenderColorConverter")
        });
        content.Children.Add(sender);

        var images = new ItemsControl
        {
            Margin = new Thickness(0, 2, 0, 4),
            ItemsPanel = new FuncTemplate<Panel?>(BuildImagePanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildChatImage())
        };
        images.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ImageSources"));
        images.Bind(IsVisibleProperty, new ReflectionBinding("HasImages"));
        content.Children.Add(images);

        var message = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
        // The font size is read from the enclosing UserControl's DataContext, not from the message
        // item, so one ChatFontSize value drives every message at once.
        message.Bind(TextBlock.FontSizeProperty, new ReflectionBinding("DataContext.AiAgent.ChatFontSize")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A resource observable pushes a new brush whenever the resource changes, for example on a
        // theme switch, instead of reading the brush once.
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextPrimaryBrush"));
        content.Children.Add(message);

        var timestamp = new TextBlock
        {
            FontSize = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // HH gives a 24-hour clock, so a message sent at 2:05 in the afternoon shows as 14:05.
        timestamp.Bind(TextBlock.TextProperty, new ReflectionBinding("Timestamp")
        {
            StringFormat = "{0:HH:mm}"
        });
        timestamp.Bind(TextBlock.ForegroundProperty, timestamp.GetResourceObservable("TextMutedBrush"));
        content.Children.Add(timestamp);

        return grid;
    }

    /// <summary>
    /// A frame is at most 80 wide plus a margin of 2 on each side, so 84 in all. Two thumbnails
    /// need 168, which fits within 180, but a third would need 252, so a row holds at most two
    /// images before wrapping.
    /// </summary>
    private static Panel BuildImagePanel() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left,
        MaxWidth = 180
    };

    private Control BuildChatImage()
    {
        var image = new Image
        {
            Stretch = Stretch.Uniform
        };
        // An empty path binds to the item itself, so each entry in ImageSources must already be
        // usable as an image source.
        image.Bind(Image.SourceProperty, new ReflectionBinding());

        // ClipToBounds makes the corner radius crop the image, and the maximum size caps each
        // thumbnail at 80 by 80.
        var frame = new Border
        {
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            MaxWidth = 80,
            MaxHeight = 80,
            Margin = new Thickness(2),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = image
        };
        frame.AddHandler(PointerPressedEvent, OnChatMessageImageClick);
        return frame;
    }

    private static Control BuildDisplayName()
    {
        var text = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(2, 4, 2, 4)
        };
        // This template binds only DisplayName and needs no converter, which is why it can be
        // static.
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimaryBrush"));
        return text;
    }
}
