using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class JoystickCardView : UserControl
{
    /// <summary>
    /// DataContext comes from the parent; the XAML expects JoystickCardViewModel with Joystick.
    /// </summary>
    public JoystickCardView()
    {
        InitializeComponent();
    }
}
