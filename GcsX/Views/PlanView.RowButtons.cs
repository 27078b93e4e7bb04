using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using GcsX.Services;
using GcsX.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Rendering.Skia;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.Utilities;
using NetTopologySuite.Geometries;
using SkiaSharp;

namespace GcsX.Views;

public partial class PlanView : UserControl
{
    // Delete button shown in each waypoint row.
    private static Button CreateRemoveWaypointButton()
    {
        var button = CreateRowButton("✕", "DeleteWaypointCommand", "삭제");
        button.FontWeight = FontWeight.Bold;
        // Bound through a resource observable so the colour follows theme changes instead of being
        // fixed at creation.
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("BannerErrorFg"));
        return button;
    }

    // Move-up button, disabled for the first row.
    private static Button CreateMoveWaypointUpButton()
    {
        var button = CreateRowButton("▲", "MoveWaypointUpCommand", "위로");
        // The "!" prefix negates the bound bool, so the button is enabled whenever the row is not
        // first.
        button.Bind(Button.IsEnabledProperty, new Binding("!IsFirst"));
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("AccentCyanFg"));
        return button;
    }

    // Move-down button, disabled for the last row.
    private static Button CreateMoveWaypointDownButton()
    {
        var button = CreateRowButton("▼", "MoveWaypointDownCommand", "아래로");
        button.Bind(Button.IsEnabledProperty, new Binding("!IsLast"));
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("AccentCyanFg"));
        return button;
    }

    private static Button CreateRowButton(string content, string commandName, string tip)
    {
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The row's DataContext is the waypoint item, so the command is looked up on the enclosing
        // DataGrid's DataContext (the plan) via an ancestor search; a plain path would resolve against the
        // waypoint and find nothing.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        });
        // An empty Binding passes the row's own DataContext, so the command receives the waypoint
        // this button belongs to.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, tip);
        return button;
    }
}
