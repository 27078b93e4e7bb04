using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace GcsX.Views;

// The area's name is a bound TextBlock in a truncating slot.
public partial class MapAreaView : UserControl
{
    /// <summary>
    /// Shared by every instance; each use builds a new TextBlock bound to its data context, so long
    /// names cut at 140 pixels with an ellipsis.
    /// </summary>
    private static readonly IDataTemplate AreaNameTemplate = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontSize = 10,
            MaxWidth = 140,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
}
