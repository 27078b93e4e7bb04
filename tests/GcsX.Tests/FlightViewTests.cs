using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GcsX.Services;
using GcsX.ViewModels;
using GcsX.Views;
using Mapsui.Layers;
using Mapsui.Styles;
using Xunit;

namespace GcsX.Tests;

/// <summary>
/// The flight view of a headless MainWindow as a user meets it: the no-fly banner over the map, the
/// map search's result, the map's right-click menu, the markers' images and the telemetry bar's Mode menu.
/// </summary>
public sealed class FlightViewTests
{
    /// <summary>Opens MainWindow on the flight view and runs the test body on the UI thread.</summary>
    private static Task OnFlightView(Func<MainViewModel, MainWindow, MainView, Task> body) =>
        HeadlessApp.Session.Dispatch<bool>(async () =>
        {
            // The view model is disposed when the lambda's scope ends, which is after the finally
            // block below has closed the window.
            using var vm = new MainViewModel(new NullSpeechService());
            var window = new MainWindow { DataContext = vm, Width = 1400, Height = 900 };
            window.Show();
            // Each test starts on the flight view, so the map, banner and telemetry bar are the
            // visible controls.
            vm.SelectFlightViewCommand.Execute(null);
            Settle(window);
            // Closing in finally keeps a failed assertion from leaving the window open in the
            // shared headless session.
            try { await body(vm, window, (MainView)window.Content!); }
            finally { window.Close(); }
            return true;
        }, CancellationToken.None);

    private static void Settle(Window window)
    {
        // Queued jobs run first, layout follows, then jobs posted by layout run, so bindings and
        // visibility are current when a test asserts.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public Task The_no_fly_banner_shows_only_while_the_vehicle_is_inside_a_zone() => OnFlightView(async (vm, window, main) =>
    {
        // The banner is found by its text and then its nearest Border, since the Border is the
        // element whose visibility switches; Single throws unless exactly one such TextBlock
        // exists.
        var banner = main.FindControl<MapAreaView>("MapAreaPanel")!.GetVisualDescendants().OfType<TextBlock>()
            .Single(t => t.Text == "비행금지구역 진입").FindAncestorOfType<Border>()!;
        // IsEffectivelyVisible is false if the element or any ancestor is hidden, so this checks
        // what the user actually sees.
        Assert.False(banner.IsEffectivelyVisible);

        // sample.tlog replayed to its end leaves the vehicle at Seoul City Hall, inside a no-fly zone.
        vm.RequestOpenTlogFilePathAsync = () => Task.FromResult<string?>(Path.Combine(AppContext.BaseDirectory, "Data", "sample.tlog"));
        await vm.OpenLogReplayCommand.ExecuteAsync(null);
        vm.Replay.EndScrub(0.5);
        // The breach is detected asynchronously, so this polls up to 250 × 20 ms, about 5 s, for
        // the text to appear.
        for (int i = 0; i < 250 && vm.AirspaceBreachText == null; i++) await Task.Delay(20);
        Settle(window);
        Assert.True(banner.IsEffectivelyVisible);
        // The banner must show the view model's breach text, and that text must not be empty.
        Assert.Contains(banner.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.AirspaceBreachText && t.Text!.Length > 0);
        vm.Replay.CloseCommand.Execute(null);
    });

    [Fact]
    public Task A_map_search_shows_its_result_under_the_search_box() => OnFlightView(async (vm, window, main) =>
    {
        // No geocoding server: the address lookup fails at once, the coordinates' DMS and plus code show all the same.
        Environment.SetEnvironmentVariable("GCSX_NOMINATIM_BASE_URL", "http://127.0.0.1:9");
        // Single throws unless the map area holds exactly one search box with this name.
        var box = main.FindControl<MapAreaView>("MapAreaPanel")!.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "MapSearchTextBox");
        box.Text = "37.5665, 126.978";
        await vm.MapSearch.SearchCommand.ExecuteAsync(null);
        Settle(window);

        // Only visible TextBlocks beside the search box count, so hidden result slots cannot
        // satisfy the checks.
        var shown = ((Control)box.Parent!).GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        // Worked example: 37.5665 gives 33.99 minutes, so 33' and 0.99 × 60 = 59.40"; 126.978
        // gives 58.68 minutes, so 58' and 0.68 × 60 = 40.80".
        Assert.Contains("37°33'59.40\"N 126°58'40.80\"E", shown);
        Assert.Contains(vm.MapSearch.PlusCodeText, shown);
    });

    /// <summary>Whether the map has loaded the image of the marker's ImageStyle, without which it draws no marker.</summary>
    private static bool ImageLoaded(MainView main, string layer, Func<ImageStyle, bool> which)
    {
        var map = main.GetMapControl()!.Map;
        // Takes the first ImageStyle on the named layer's features that matches the filter; the
        // cast to WritableLayer throws if the layer is of another kind.
        var style = ((WritableLayer)map.Layers.Single(l => l.Name == layer)).GetFeatures().SelectMany(f => f.Styles).OfType<ImageStyle>().FirstOrDefault(which);
        // An unloaded image has no entry in the render cache, so a non-null lookup means the
        // marker can be drawn.
        return style != null && map.RenderService.ImageSourceCache.Get(style.Image!) != null;
    }

    [Fact]
    public Task A_right_click_on_the_flight_map_opens_its_menu_whose_Add_Favorite_shows_a_star_at_once() => OnFlightView(async (vm, window, main) =>
    {
        var map = main.GetMapControl()!;
        // Aims at the horizontal middle, 80% of the way down the map, then converts that point to
        // window coordinates for the mouse events.
        var point = map.TranslatePoint(new Point(map.Bounds.Width / 2, map.Bounds.Height * 0.8), window)!.Value;
        // A press followed by a release of the right button is what opens the menu.
        window.MouseDown(point, MouseButton.Right);
        window.MouseUp(point, MouseButton.Right);
        Settle(window);

        var menu = Assert.IsType<ContextMenu>(map.ContextMenu);
        Assert.True(menu.IsOpen);
        var headers = menu.Items.OfType<MenuItem>().Select(i => i.Header as string).ToList();
        Assert.Contains("Fly To Here", headers);
        Assert.Contains("Set Home Here", headers);
        // The command is run directly rather than by clicking, and the menu is closed afterwards
        // as a click would close it.
        menu.Items.OfType<MenuItem>().Single(i => i.Header as string == "⭐ Add Favorite").Command!.Execute(null);
        menu.Close();
        // Any Favorites marker counts, since the map holds no other favorites; the star passes
        // once its image is in the cache.
        Assert.True(await StandInVehicle.Until(() => ImageLoaded(main, "Favorites", _ => true)));
    });

    [Fact]
    public Task Arming_shows_the_drone_marker_with_its_red_outline_at_once() => OnFlightView(async (vm, window, main) =>
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await StandInVehicle.Connect(vm, port);
        // Before arming, the drone marker's image uses white; the status text becomes the failure
        // message if the wait runs out.
        Assert.True(await StandInVehicle.Until(() => ImageLoaded(main, "Drone", s => s.Image!.Source.Contains("#FFFFFF"))), vm.StatusText);

        vm.ArmVehicleCommand.Execute(null);
        // After the arm command the marker's image must switch to red, the armed outline.
        Assert.True(await StandInVehicle.Until(() => ImageLoaded(main, "Drone", s => s.Image!.Source.Contains("#FF0000"))), vm.StatusText);
    });

    [Fact]
    public Task The_Mode_menu_lists_the_flight_modes_each_picked_with_SetFlightMode() => OnFlightView((vm, window, main) =>
    {
        // A right-click on the bar's Mode item.
        var modeItem = (Control)main.GetLogicalDescendants().OfType<TelemetryBarView>().Single()
            .GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Mode").Parent!;
        // Aims at the centre of the Mode item, the parent of the TextBlock that reads "Mode".
        var point = modeItem.TranslatePoint(new Point(modeItem.Bounds.Width / 2, modeItem.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Right);
        window.MouseUp(point, MouseButton.Right);
        Settle(window);

        var menu = modeItem.ContextMenu!;
        Assert.True(menu.IsOpen);
        var items = menu.GetLogicalDescendants().OfType<MenuItem>().ToList();
        // Headers must match AvailableFlightModes one for one and in the same order.
        Assert.Equal(vm.AvailableFlightModes, items.Select(i => i.Header as string));
        // Every item shares the one SetFlightModeCommand instance, and the mode is told apart only
        // by CommandParameter.
        Assert.All(items, i => Assert.Same(vm.SetFlightModeCommand, i.Command));
        // The parameter is the mode name itself, e.g. LOITER's item passes "LOITER".
        Assert.Equal("LOITER", items.Single(i => (string?)i.Header == "LOITER").CommandParameter);
        menu.Close();
        return Task.CompletedTask;
    });
}
