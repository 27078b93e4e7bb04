using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.ViewModels;
using Xunit;

namespace GcsX.Tests;

/// <summary>The program's start path on Avalonia's headless platform: App builds MainWindow with
/// MainViewModel, the window reaches "window opened", and a TCP connect to the stand-in vehicle
/// reaches the connected state with its heartbeat shown.</summary>
public sealed class StartupTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("gcsx-start-").FullName;
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public StartupTests()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_home, "config")).FullName);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task App_OpensMainWindowWithItsViewModel_AndConnectsToTheVehicleOverTcp()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            // App's own start with the desktop lifetime the program runs under (the session's App
            // supplies the platform and the styles).
            var lifetime = new ClassicDesktopStyleApplicationLifetime();
            new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
            var window = lifetime.MainWindow!;
            var vm = Assert.IsType<MainViewModel>(window.DataContext);
            window.Show();
            Dispatcher.UIThread.RunJobs();
            string timeline = File.ReadAllText(Path.Combine(AppConfigStore.SettingsDirectory, "startup_timeline.txt"));
            Assert.Contains("MainViewModel ctor", timeline);
            Assert.Contains("window opened", timeline);

            await StandInVehicle.Connect(vm, port);
            Assert.True(await StandInVehicle.Until(() => vm.IsConnected && vm.FlightMode != "—"), vm.StatusText);
            Assert.Equal("STABILIZE", vm.FlightMode, ignoreCase: true);
            window.Close();
            return 0;
        }, CancellationToken.None);
    }
}

/// <summary>Runs the stand-in vehicle of stubs/vehicle on a free TCP port.</summary>
internal sealed class StandInVehicle : IDisposable
{
    private readonly Process _process;
    private StandInVehicle(Process process) => _process = process;

    public static StandInVehicle Start(out int port)
    {
        // The same script the SITL card starts.
        var script = SitlSimulationCardViewModel.FindVehicleScript()
            ?? throw new InvalidOperationException("stubs/vehicle/vehicle.js not found");
        var psi = new ProcessStartInfo("node", "vehicle.js --port 0 --udp off")
        {
            WorkingDirectory = Path.GetDirectoryName(script)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var process = Process.Start(psi)!;
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
            var m = Regex.Match(line, @"TCP [^:\s]+:(\d+)");
            if (m.Success) { port = int.Parse(m.Groups[1].Value); return new StandInVehicle(process); }
        }
        throw new InvalidOperationException("The stand-in vehicle did not start: " + process.StandardError.ReadToEnd());
    }

    /// <summary>Connects the view model to the vehicle on port over TCP, as the connection bar's Connect does.</summary>
    public static Task Connect(MainViewModel vm, int port)
    {
        vm.SelectedConnectionType = "TCP Network";
        vm.TcpHost = "127.0.0.1";
        vm.TcpPort = port;
        return vm.ConnectCommand.ExecuteAsync(null);
    }

    /// <summary>Waits, with the UI thread free for the program's own work, until done holds or 15 s pass.</summary>
    public static async Task<bool> Until(Func<bool> done)
    {
        for (int i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        return done();
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}
