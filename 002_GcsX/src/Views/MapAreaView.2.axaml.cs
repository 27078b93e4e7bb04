using Avalonia.Controls;

namespace GcsX.Views;

public partial class MapAreaView : UserControl
{
}
