/*
 * Avalonia view whose layout comes from its paired XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views;

public partial class FlightModesView : UserControl
{
    public FlightModesView()
    {
        // Loads that markup into this control's content.
        InitializeComponent();
    }
}
