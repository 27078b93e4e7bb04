using Avalonia;
using Avalonia.Controls;

namespace GcsX.Views;

/// <summary>
/// Hand-authored motor test card: one CardControl, clear two-column motor grid,
/// styled controls so the card matches other Setup cards (no plain black boxes).
/// </summary>
public partial class MotorTestCardView : UserControl
{
    /// <summary>
    /// Holds no logic; every control, binding and command lives in the paired XAML and its view
    /// model.
    /// </summary>
    public MotorTestCardView()
    {
        // Must run first so the XAML tree exists before anything touches the named controls.
        InitializeComponent();
    }
}
