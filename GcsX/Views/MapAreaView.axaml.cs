namespace GcsX.Views;

using Avalonia.Controls;

public partial class MapAreaView : UserControl
{
}
