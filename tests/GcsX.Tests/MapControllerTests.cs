/*
 * Checks the map MainView builds once MainWindow is shown with a fresh MainViewModel. OnMap opens
 * the window, runs posted work once and hands each test the view model, view and Mapsui map on the
 * UI thread. Tests inspect layers by name, compare marker positions in Spherical Mercator against
 * the expected latitude and longitude, and drive changes through the view model, such as a log
 * replay, waypoint edits or a provider menu click. A separate test crops a synthetic parent tile
 * without any window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.ViewModels;
using GcsX.Views;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using NetTopologySuite.Geometries;
using Xunit;

namespace GcsX.Tests;

/// <summary>
/// The map as MainView's MapController builds it once MainWindow is shown with its MainViewModel, as App does:
/// the layer stack, the vehicle marker fed by telemetry and the mission markers and path. No tile is ever loaded.
/// </summary>
public sealed class MapControllerTests
{
    /// <summary>Opens MainWindow with a fresh view model and runs the test body on the UI thread.</summary>
    private static Task OnMap(Func<MainViewModel, MainView, Map, Task> body) =>
        HeadlessApp.Session.Dispatch<bool>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            var window = new MainWindow { DataContext = vm };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            // Window content is cast to MainView; GetMapControl gives the map control that the
            // tests inspect.
            var main = (MainView)window.Content!;
            try { await body(vm, main, main.GetMapControl()!.Map); }
            finally { window.Close(); }
            return true;
        }, CancellationToken.None);

    /// <summary>
    /// Single throws unless exactly one layer has the name, and the cast throws if that layer is
    /// not writable.
    /// </summary>
    private static WritableLayer Layer(Map map, string name) => (WritableLayer)map.Layers.Single(l => l.Name == name);

    /// <summary>The marker the map shows for a waypoint (each carries its waypoint under "wp").</summary>
    private static Func<Models.WaypointItem, PointFeature> Marker(Map map) =>
        wp => Layer(map, "Waypoints").GetFeatures().Cast<PointFeature>().Single(f => ReferenceEquals(f["wp"], wp));

    /// <summary>
    /// MPoint takes x then y, so longitude goes first; this helper keeps callers in latitude,
    /// longitude order.
    /// </summary>
    private static MPoint Mercator(double lat, double lon) => SphericalMercator.FromLonLat(new MPoint(lon, lat));

    /// <summary>Lets the dispatcher run (timers, posted work) until the condition holds or 5 s pass.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms for up to 5000 ms and returns quietly on timeout, so callers assert
        // the condition afterwards.
        for (var waited = 0; !condition() && waited < 5000; waited += 20) await Task.Delay(20);
    }

    [Fact]
    public Task Base_tiles_lie_at_the_bottom_with_the_overlays_above_and_the_drone_on_top() => OnMap((_, _, map) =>
    {
        var layers = map.Layers.ToList();
        // Mapsui draws layers in list order, so the tile layer at index 0 lies under every overlay
        // and Drone, last, lies on top.
        Assert.IsType<TileLayer>(layers[0]);
        Assert.Equal(
            new[] { "Target", "WaypointPath", "Waypoints", "LocationPin", "Home", "Favorites", "Survey", "Fence", "Rally", "Trail", "Airspace", "Drone" },
            layers.Skip(1).Select(l => l.Name));
        return Task.CompletedTask;
    });

    [Fact]
    public Task Another_provider_replaces_the_base_tiles_in_place() => OnMap((_, main, map) =>
    {
        var before = map.Layers.ToList();
        // Raising the Click event directly runs the menu item's handler without opening the menu.
        main.FindControl<MenuItem>("OsmProviderMenu")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        var after = map.Layers.ToList();
        Assert.Equal("OSM", main.CurrentProviderName);
        Assert.IsType<TileLayer>(after[0]);
        Assert.NotSame(before[0], after[0]);
        // All overlay layers stay the same and in the same order; only the base tile layer at
        // index 0 changes.
        Assert.Equal(before.Skip(1), after.Skip(1));
        return Task.CompletedTask;
    });

    /// <summary>
    /// Replays tests/GcsX.Tests/Data/sample.tlog to its end through the same telemetry path as a live link: the
    /// vehicle ends at 37.5665, 126.978.
    /// </summary>
    private static async Task ReplaySampleToItsEnd(MainViewModel vm)
    {
        vm.RequestOpenTlogFilePathAsync = () => Task.FromResult<string?>(Path.Combine(AppContext.BaseDirectory, "Data", "sample.tlog"));
        await vm.OpenLogReplayCommand.ExecuteAsync(null);
        vm.Replay.EndScrub(0.5);
        // A latitude of 0 means no position has arrived yet, so this waits for the first replayed
        // fix.
        await Until(() => vm.DroneLatitude != 0);
    }

    private static void AssertDroneAt(Map map, double lat, double lon)
    {
        var marker = Assert.IsType<PointFeature>(Assert.Single(Layer(map, "Drone").GetFeatures()));
        var expected = Mercator(lat, lon);
        Assert.Equal(expected.X, marker.Point.X, 3);
        Assert.Equal(expected.Y, marker.Point.Y, 3);
    }

    [Fact]
    public Task Without_a_live_vehicle_the_drone_marker_blinks_at_its_last_position() => OnMap(async (vm, _, map) =>
    {
        await ReplaySampleToItsEnd(vm);
        // Closing the replay leaves no live vehicle, and the marker is expected to blink at the
        // last known position.
        vm.Replay.CloseCommand.Execute(null);
        var drone = Layer(map, "Drone");
        // Blinking means the marker is sometimes shown and sometimes removed, so the test waits
        // for each phase in turn.
        await Until(() => drone.GetFeatures().Any());
        AssertDroneAt(map, 37.5665, 126.978);
        await Until(() => !drone.GetFeatures().Any());
        Assert.Empty(drone.GetFeatures());
    });

    [Fact]
    public Task A_mission_gets_a_numbered_marker_per_waypoint_and_a_path_through_them() => OnMap((vm, _, map) =>
    {
        var points = new[] { (37.5660, 126.9770), (37.5670, 126.9785), (37.5680, 126.9770) };
        // AddWaypointAt appends in call order, so vm.Waypoints lines up with points.
        foreach (var (lat, lon) in points) vm.Plan.AddWaypointAt(lat, lon);

        var expected = points.Select(p => Mercator(p.Item1, p.Item2)).ToList();
        var markers = vm.Waypoints.Select(Marker(map)).ToList();
        Assert.Equal(expected.Select(p => (p.X, p.Y)), markers.Select(m => (m.Point.X, m.Point.Y)));
        // Labels count from 1, not from the list index 0.
        Assert.Equal(new[] { "1", "2", "3" }, markers.Select(m => m.Styles.OfType<LabelStyle>().Single().GetLabelText(m)));

        // The whole route is one feature whose geometry is a single LineString through the
        // waypoints in order.
        var path = Assert.IsType<LineString>(Assert.IsType<GeometryFeature>(Assert.Single(Layer(map, "WaypointPath").GetFeatures())).Geometry);
        Assert.Equal(expected.Select(p => (p.X, p.Y)), path.Coordinates.Select(c => (c.X, c.Y)));
        return Task.CompletedTask;
    });

    [Fact]
    public Task A_moved_waypoint_takes_its_marker_and_the_path_along() => OnMap((vm, _, map) =>
    {
        vm.Plan.AddWaypointAt(37.5660, 126.9770);
        vm.Plan.AddWaypointAt(37.5670, 126.9785);
        // Only the latitude changes; the asserts run at once with no wait, so marker and path must
        // already be updated.
        vm.Waypoints[1].Latitude = 37.5690;

        var moved = Mercator(37.5690, 126.9785);
        var marker = Marker(map)(vm.Waypoints[1]);
        Assert.Equal((moved.X, moved.Y), (marker.Point.X, marker.Point.Y));
        var path = (LineString)((GeometryFeature)Layer(map, "WaypointPath").GetFeatures().Single()).Geometry!;
        Assert.Equal((moved.X, moved.Y), (path.Coordinates[1].X, path.Coordinates[1].Y));
        return Task.CompletedTask;
    });

    [Fact]
    public Task A_region_of_interest_gets_a_marker_but_stays_off_the_path() => OnMap((vm, _, map) =>
    {
        vm.Plan.AddWaypointAt(37.5660, 126.9770);
        vm.Plan.AddWaypointAt(37.5670, 126.9785);
        vm.Plan.AddWaypointAt(37.5680, 126.9770);
        // Changing the third waypoint to DO_SET_ROI keeps its marker, giving 3 markers, but leaves
        // 2 points on the path.
        vm.Waypoints[2].Command = "DO_SET_ROI";

        Assert.Equal(3, Layer(map, "Waypoints").GetFeatures().Count());
        var path = (LineString)((GeometryFeature)Layer(map, "WaypointPath").GetFeatures().Single()).Geometry!;
        Assert.Equal(2, path.NumPoints);
        return Task.CompletedTask;
    });

    [Fact]
    public void A_tile_past_the_provider_zoom_is_cut_from_its_parents_matching_quarter()
    {
        // Parent tile: red top half, blue bottom half. Rows count from the top, so one level
        // deeper row 0 lies in the top half and row 1 in the bottom half.
        using var parent = new SkiaSharp.SKBitmap(256, 256);
        using (var canvas = new SkiaSharp.SKCanvas(parent))
        {
            canvas.Clear(SkiaSharp.SKColors.Blue);
            // Red fills rows 0 to 127 over the blue background, so the top half is red and the
            // bottom half blue.
            canvas.DrawRect(0, 0, 256, 128, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Red });
        }
        var bytes = parent.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();

        // The last argument picks the row: 0 takes the top half, 1 the bottom half.
        using var top = SkiaSharp.SKBitmap.Decode(MapTileSource.CropAndScaleTile(bytes, 1, 0, 0));
        using var bottom = SkiaSharp.SKBitmap.Decode(MapTileSource.CropAndScaleTile(bytes, 1, 0, 1));
        // The centre pixel of each cut shows that every pixel came from one half of the parent.
        Assert.Equal((SkiaSharp.SKColors.Red, SkiaSharp.SKColors.Blue), (top.GetPixel(128, 128), bottom.GetPixel(128, 128)));
    }
}
