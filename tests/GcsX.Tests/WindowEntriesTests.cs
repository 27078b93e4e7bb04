using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GcsX.Services;
using GcsX.ViewModels;
using GcsX.Views;
using Xunit;

namespace GcsX.Tests;

/// <summary>
/// Every window of the program opened from the entry the program gives it (a menu item of MainView, a
/// command or a button of the window it comes from), on a headless MainWindow connected to the
/// stand-in vehicle: each must open with its view model and without a binding or resource warning.
/// </summary>
public sealed class WindowEntriesTests
{
    [Fact]
    public async Task Each_window_opens_from_its_entry()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        // The update check asks a closed local port, not the deployment server.
        Environment.SetEnvironmentVariable("GCSX_DEPLOYMENT_URL", "http://localhost:9/GcsX.application");
        // A cached mascot model: the mascot and the model preview then open without a download.
        Directory.CreateDirectory(Path.GetDirectoryName(MascotModelProvider.ModelPath)!);
        File.WriteAllBytes(MascotModelProvider.ModelPath, new byte[] { 1 });

        var (errors, opened) = await HeadlessApp.Session.Dispatch<(List<string>, List<string>)>(async () =>
        {
            var sink = new MainWindowHeadlessTests.ErrorSink();
            Logger.Sink = sink;
            var opened = new List<string>();
            var vm = new MainViewModel(new NullSpeechService());
            var window = new MainWindow { DataContext = vm };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var main = (MainView)window.Content!;
            void Click(string header) => main.GetLogicalDescendants().OfType<MenuItem>().First(m => Equals(m.Header, header))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Waits for a window of the main window to match, notes what it shows and hands it back.
            async Task<Window?> Opens(Func<Window, string?> shows)
            {
                for (int i = 0; i < 100; i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    foreach (var w in window.OwnedWindows)
                        if (shows(w) is { } what) { w.UpdateLayout(); Dispatcher.UIThread.RunJobs(); opened.Add(what); return w; }
                    await Task.Delay(50);
                }
                return null;
            }
            async Task<Window?> OpensAndCloses(Func<Window, string?> shows)
            {
                var w = await Opens(shows);
                w?.Close();
                Dispatcher.UIThread.RunJobs();
                return w;
            }

            await StandInVehicle.Connect(vm, port);
            await StandInVehicle.Until(() => vm.IsConnected);

            Click("Download DataFlash logs…");
            await OpensAndCloses(w => w is LogDownloaderWindow { DataContext: LogDownloaderViewModel } ? "LogDownloader" : null);

            // The file picker stands for the user picking the log.
            vm.RequestOpenLogFilePickerAsync = () => Task.FromResult(Path.Combine(AppContext.BaseDirectory, "Data", "flight.bin"));
            Click("Analyze log…");
            if (await Opens(w => w is LogAnalysisWindow { DataContext: LogAnalysisViewModel } ? "LogAnalysis" : null) is { DataContext: LogAnalysisViewModel analysis } analysisWindow)
            {
                for (int i = 0; i < 100 && !analysis.HasParameters; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
                var button = analysisWindow.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Parameters…"));
                button.Command!.Execute(button.CommandParameter);
                await OpensAndCloses(w => w is LogParametersWindow { DataContext: LogParametersViewModel } ? "LogParameters" : null);
                analysisWindow.Close();
                Dispatcher.UIThread.RunJobs();
            }

            Click("MAVLink inspector");
            await OpensAndCloses(w => w is MavlinkInspectorWindow { DataContext: MavlinkInspectorViewModel } ? "MavlinkInspector" : null);

            // A camera goes into the video band; its undock button takes it out into its own window.
            vm.SelectFlightViewCommand.Execute(null);
            Click("Open camera");
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            var session = vm.RtspCamera.Sessions.Single();
            var band = main.FindControl<MapAreaView>("MapAreaPanel")!;
            band.GetVisualDescendants().OfType<Button>().First(b => b.Command == session.ToggleDockCommand).Command!.Execute(null);
            await OpensAndCloses(w => w is RtspCameraWindow { DataContext: RtspCameraSession s } && s == session ? "RtspCamera" : null);
            if (!session.IsUndocked) opened.Add("RtspCamera docked");

            Click("Add URL…");
            await OpensAndCloses(w => w is TextInputDialog t && t.FindControl<TextBlock>("PromptText")!.Text == "Enter RTSP Stream URL:" ? "TextInput" : null);

            Click("Mini map");
            await OpensAndCloses(w => w is MiniMapWindow m && m.FindControl<ContentControl>("MiniMapContainer")!.Content is Mapsui.UI.Avalonia.MapControl ? "MiniMap" : null);

            Click("3D mascot");
            await OpensAndCloses(w => w is MascotWindow ? "Mascot" : null);
            Click("3D model preview");
            await OpensAndCloses(w => w is Model3DWindow ? "Model3D" : null);

            Click("Hotkeys…");
            await OpensAndCloses(w => w is HotkeysWindow h && h.FindControl<TextBox>("WriteAllInput")!.Text == vm.WriteAllHotkey ? "Hotkeys" : null);

            Click("About / update check…");
            await OpensAndCloses(w => w.Title == "업데이트 확인" ? "UpdateCheck" : null);

            window.Close();
            Dispatcher.UIThread.RunJobs();
            return (sink.Errors.ToList(), opened);
        }, CancellationToken.None);

        // The mascot and the model preview draw through OpenGL, which the headless platform does not give.
        errors.RemoveAll(e => e.StartsWith("[OpenGL]") && e.Contains("doesn't support GPU interop"));
        Assert.True(errors.Count == 0, string.Join("\n", errors.Distinct()));
        Assert.Equal(new[]
        {
            "LogDownloader", "LogAnalysis", "LogParameters", "MavlinkInspector", "RtspCamera", "RtspCamera docked", "TextInput",
            "MiniMap", "Mascot", "Model3D", "Hotkeys", "UpdateCheck",
        }, opened);
    }
}
