/*
 * Restores and saves this window's size, position, maximized state and the first column width of
 * the inner parameters grid, using the shared app config store. Loading runs once the window has
 * opened and saving runs as it closes. Before a saved position is reused, it is checked against
 * the working area of each screen, so the window cannot reopen fully off screen.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GcsX.Models;
using GcsX.Services;

namespace GcsX.Views;

public partial class LogParametersWindow : Window
{
    public LogParametersWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Runs after the base open handler, once the inner parameters control exists and can be
        // found in the visual tree.
        LoadLayoutSettings();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        SaveLayoutSettings();
        base.OnClosing(e);
    }

    /// <summary>
    /// Any failure while reading or applying the settings is swallowed, so the window simply keeps
    /// its default layout.
    /// </summary>
    private void LoadLayoutSettings()
    {
        try
        {
            var config = AppConfigStore.ReadOrDefault();

            // Stored sizes at or below these minimums are ignored, and the default size is kept.
            if (config.LogParametersWidth > 400)
                Width = config.LogParametersWidth;
            if (config.LogParametersHeight > 300)
                Height = config.LogParametersHeight;
            if (config.LogParametersX >= 0 && config.LogParametersY >= 0)
            {
                // Uses the size already applied above, so the overlap check tests the rectangle
                // the window will really have.
                if (IsWindowPositionValid((int)config.LogParametersX, (int)config.LogParametersY, (int)Width, (int)Height))
                {
                    Position = new Avalonia.PixelPoint((int)config.LogParametersX, (int)config.LogParametersY);
                    WindowStartupLocation = WindowStartupLocation.Manual;
                }
            }
            if (Enum.TryParse<WindowState>(config.LogParametersWindowState, out var state) && state == WindowState.Maximized)
                WindowState = WindowState.Maximized;

            // Apply inner ParametersControl split width
            var paramsControl = this.FindDescendantOfType<ParametersControl>();
            if (paramsControl != null)
            {
                var bodyGrid = paramsControl.FindControl<Grid>("BodyGrid");
                // A column width of 50 or less is ignored.
                if (bodyGrid != null && config.LogParametersColumnWidth > 50)
                {
                    bodyGrid.ColumnDefinitions[0].Width = new GridLength(config.LogParametersColumnWidth);
                }
            }
        }
        catch (Exception) { }
    }

    private void SaveLayoutSettings()
    {
        // The window state is always saved, but size and position are saved only in the Normal
        // state. This way a maximized session does not overwrite the remembered normal geometry.
        AppConfigStore.Update(config =>
        {
            config.LogParametersWindowState = WindowState.ToString();
            if (WindowState == WindowState.Normal)
            {
                config.LogParametersWidth = Width;
                config.LogParametersHeight = Height;
                config.LogParametersX = Position.X;
                config.LogParametersY = Position.Y;
            }

            // Save inner ParametersControl split width
            var paramsControl = this.FindDescendantOfType<ParametersControl>();
            if (paramsControl != null)
            {
                var bodyGrid = paramsControl.FindControl<Grid>("BodyGrid");
                if (bodyGrid != null && bodyGrid.ColumnDefinitions.Count > 0)
                {
                    config.LogParametersColumnWidth = bodyGrid.ColumnDefinitions[0].Width.Value;
                }
            }
        });
    }

    /// <summary>
    /// A position counts as valid if the window overlaps at least one screen's working area by more
    /// than 100 by 50 pixels. For example, on a 1920-wide screen, a window at x 1850 shows only 70
    /// pixels, so it is rejected.
    /// </summary>
    private bool IsWindowPositionValid(int x, int y, int width, int height)
    {
        var windowRect = new Avalonia.PixelRect(x, y, width, height);
        if (Screens.All is null) return false;

        foreach (var screen in Screens.All)
        {
            var overlap = Intersect(screen.WorkingArea, windowRect);
            if (overlap.Width > 100 && overlap.Height > 50)
                return true;
        }
        return false;
    }

    private Avalonia.PixelRect Intersect(Avalonia.PixelRect r1, Avalonia.PixelRect r2)
    {
        var x = Math.Max(r1.X, r2.X);
        var y = Math.Max(r1.Y, r2.Y);
        var right = Math.Min(r1.X + r1.Width, r2.X + r2.Width);
        var bottom = Math.Min(r1.Y + r1.Height, r2.Y + r2.Height);

        // If the rectangles do not overlap, an empty rectangle is returned, which then fails the
        // size test.
        if (right >= x && bottom >= y)
            return new Avalonia.PixelRect(x, y, right - x, bottom - y);
        return new Avalonia.PixelRect(0, 0, 0, 0);
    }
}
