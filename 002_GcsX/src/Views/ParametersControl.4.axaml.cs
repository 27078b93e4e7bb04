using Avalonia.Controls;

namespace GcsX.Views
{
    public partial class ParametersControl : UserControl
    {
    }
}
