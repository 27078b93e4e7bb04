using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.ViewModels;
using GcsX.Views;
using Xunit;

// Tests point the per-user folders elsewhere through process-wide environment variables, and each
// dispatch to the headless session resets Avalonia's UI dispatcher, so test classes must not run
// side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GcsX.Tests;

/// <summary>
/// Opens MainWindow with its MainViewModel on Avalonia's headless platform and walks through every
/// area: each setup card, the flight view, the plan, the parameters, the firmware page and the AI
/// panel.
/// </summary>
public sealed class MainWindowHeadlessTests : IDisposable
{
    // The view model reads and writes its settings under the user's configuration folders.
    private readonly string _home = Directory.CreateTempSubdirectory("gcsx-ui-").FullName;
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public MainWindowHeadlessTests()
    {
        // The folders must exist, or the runtime reports no such folder and paths become relative.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_home, "data")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>Keeps every binding failure and every warning about a property or resource.</summary>
    internal sealed class ErrorSink : ILogSink
    {
        public readonly List<string> Errors = new();

        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
            => Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (!IsEnabled(level, area)) return;
            lock (Errors) Errors.Add($"[{area}] {source?.GetType().Name}: {messageTemplate} {string.Join(" | ", propertyValues)}");
        }
    }

    private static readonly string[] SetupSections =
    {
        "FrameType", "AccelCalib", "Compass", "RadioCalib", "EscCalib", "FlightModes", "Failsafe", "HardwareId",
        "GeoFence", "PidTuning", "MotorTest", "Battery", "ServoOutput", "SITL", "NtripRtk", "Antenna",
        "InsPosition", "SerialPorts", "Joystick", "Gimbal", "CompassMot",
    };

    [Fact]
    public async Task Every_area_of_the_main_window_opens_without_binding_errors()
    {
        var session = HeadlessApp.Session;
        var (errors, opened) = await session.Dispatch<(List<string>, List<string>)>(() =>
        {
            var sink = new ErrorSink();
            Logger.Sink = sink;
            var opened = new List<string>();

            var vm = new MainViewModel(new NullSpeechService());
            var window = new MainWindow { DataContext = vm };
            window.Show();
            void Settle()
            {
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
                Dispatcher.UIThread.RunJobs();
            }
            Settle();
            var main = (MainView)window.Content!;
            var setupHost = main.FindControl<ContentControl>("SetupCardHost")!;

            foreach (var section in SetupSections)
            {
                vm.SelectSetupViewCommand.Execute(section);
                Settle();
                // The card view shown must be the one of this section, bound to its card view model.
                if (setupHost.Content is Control { DataContext: CardViewModelBase } card && card.IsEffectivelyVisible)
                    opened.Add(section);
            }

            vm.SelectFlightViewCommand.Execute(null);
            Settle();
            if (main.GetLogicalDescendants().OfType<MapStatusView>().Single().IsEffectivelyVisible
                && main.FindControl<MapAreaView>("MapAreaPanel")!.IsEffectivelyVisible) opened.Add("Flight");

            vm.SelectPlanViewCommand.Execute(null);
            Settle();
            if (main.FindControl<PlanView>("PlanView")!.IsEffectivelyVisible) opened.Add("Plan");

            vm.SelectParameterViewCommand.Execute(null);
            Settle();
            if (main.FindControl<ContentControl>("ParametersHost")!.Content is ParametersView { IsEffectivelyVisible: true }) opened.Add("Parameters");

            vm.ShowFirmwareViewCommand.Execute(null);
            Settle();
            if (main.GetLogicalDescendants().OfType<FirmwareView>().Single().IsEffectivelyVisible) opened.Add("Firmware");

            vm.AiAgent.IsAiPanelExpanded = true;
            Settle();
            if (main.GetLogicalDescendants().OfType<AiAssistantView>().Single().FindControl<TextBox>("ChatInputTextBox")!.IsEffectivelyVisible)
                opened.Add("AI");

            window.Close();
            Settle();
            return (sink.Errors.ToList(), opened);
        }, CancellationToken.None);

        Assert.True(errors.Count == 0, string.Join("\n", errors.Distinct()));
        Assert.Equal(SetupSections.Concat(new[] { "Flight", "Plan", "Parameters", "Firmware", "AI" }), opened);
    }

    [Fact]
    public async Task Log_analysis_window_shows_a_DataFlash_log_without_binding_errors()
    {
        var session = HeadlessApp.Session;
        var (errors, series) = await session.Dispatch<(List<string>, int)>(() =>
        {
            var sink = new ErrorSink();
            Logger.Sink = sink;
            var vm = new LogAnalysisViewModel(Path.Combine(AppContext.BaseDirectory, "Data", "flight.bin"));
            var window = new LogAnalysisWindow { DataContext = vm };
            window.Show();
            // The log is parsed off the UI thread; its results are posted back.
            for (int i = 0; i < 100 && (vm.IsLoading || vm.MessageGroups.Count == 0); i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(50);
            }
            // Ticking a field puts its series on the chart.
            vm.MessageGroups.SelectMany(g => g.Fields).First().IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            int count = vm.ActiveSeries.Count;
            window.Close();
            Dispatcher.UIThread.RunJobs();
            return (sink.Errors.ToList(), count);
        }, CancellationToken.None);

        Assert.True(errors.Count == 0, string.Join("\n", errors.Distinct()));
        Assert.Equal(1, series);
    }
}
