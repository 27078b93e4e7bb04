/*
 * Tests RtspCameraViewModel through MainViewModel, with XDG_CONFIG_HOME pointed at a fresh temp
 * directory so each test reads and writes its own app configuration. One test saves addresses and
 * camera sessions and loads them into a second MainViewModel. The other adds and removes addresses
 * and sessions, and checks the session limit and the swap state.
 */
using GcsX.ViewModels;
using Xunit;

namespace GcsX.Tests;

/// <summary>RTSP camera addresses and sessions: added and removed in RtspCameraViewModel, kept in the app configuration.</summary>
public sealed class RtspCameraTests : IDisposable
{
    private const string Cam = "rtsp://127.0.0.1:8554/cam";
    /// <summary>
    /// The previous value, which may be null, is restored in Dispose so later tests see the
    /// environment unchanged.
    /// </summary>
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _dir = Directory.CreateTempSubdirectory("gcsx-rtsp-").FullName;

    // MainViewModel keeps app_config.json under ApplicationData, which follows XDG_CONFIG_HOME.
    public RtspCameraTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        // Removes the temp directory and everything the tests wrote under it.
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Sessions_survive_save_and_load()
    {
        using var vm = new MainViewModel();
        var cams = vm.RtspCamera;
        // Any sessions present at construction are removed first, so the two added below are
        // Sessions[0] and Sessions[1].
        foreach (var s in cams.Sessions.ToList()) cams.RemoveSession(s);
        cams.RtspUrls.Add(Cam);
        cams.SelectedRtspUrl = Cam;
        cams.AddSession();
        cams.AddSession();
        var front = cams.Sessions[0];
        front.Name = "Nose";
        (front.X, front.Y, front.Width, front.Height) = (640, 80, 400, 293);
        front.IsUndocked = true;
        // Writes the configuration now, before the second MainViewModel reads it from the same
        // directory.
        vm.FlushAppConfig();

        using var again = new MainViewModel();
        var loaded = again.RtspCamera;
        Assert.Equal(new[] { Cam }, loaded.RtspUrls);
        Assert.Equal(Cam, loaded.SelectedRtspUrl);
        Assert.Equal(cams.Sessions.Select(s => s.Id), loaded.Sessions.Select(s => s.Id));
        var back = loaded.Sessions[0];
        Assert.Equal(("Nose", Cam, 640, 80, 400.0, 293.0, true),
            (back.Name, back.SelectedRtspUrl, back.X, back.Y, back.Width, back.Height, back.IsUndocked));
    }

    [Fact]
    public async Task Addresses_and_sessions_are_added_and_removed()
    {
        // The stubbed dialog answers with the address wrapped in spaces; the assertions below
        // expect it stored trimmed.
        using var vm = new MainViewModel { ShowTextInputDialogAsync = (_, _) => Task.FromResult(" " + Cam + " ") };
        var cams = vm.RtspCamera;
        foreach (var s in cams.Sessions.ToList()) cams.RemoveSession(s);
        cams.RtspUrls.Clear();

        await cams.AddRtspUrl();
        await cams.AddRtspUrl(); // the same address again is stored once
        Assert.Equal(new[] { Cam }, cams.RtspUrls);
        Assert.Equal(Cam, cams.SelectedRtspUrl);

        for (int i = 0; i < 5; i++) cams.AddSession();
        // Five adds leave four sessions, and the add command then reports that it cannot run.
        Assert.Equal(4, cams.Sessions.Count);
        Assert.False(cams.AddSessionCommand.CanExecute(null));
        Assert.All(cams.Sessions, s => Assert.Equal(Cam, s.Url));

        var swapped = cams.Sessions[1];
        cams.ToggleSwap(swapped);
        Assert.True(swapped.IsOverlayVisible);
        cams.RemoveSession(swapped);
        Assert.Null(cams.SwappedSession);
        Assert.DoesNotContain(swapped, cams.Sessions);
        Assert.True(cams.AddSessionCommand.CanExecute(null));

        cams.DeleteRtspUrl(Cam);
        Assert.Empty(cams.RtspUrls);
        Assert.Null(cams.SelectedRtspUrl);
    }
}
