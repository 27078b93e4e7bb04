using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels
{
    /// <summary>
    /// A start location offered by the simulation card.
    /// </summary>
    public sealed record PresetLocation(string Name, string Description, double Latitude, double Longitude, double Altitude, double Heading);

    /// <summary>
    /// Simulation card: starts a simulated vehicle on this computer at the chosen location and
    /// connects to it over TCP on the loopback address. The simulator is the repository's
    /// stand-in vehicle (stubs/vehicle/vehicle.js, run with node), found upward from the program
    /// folder or through the GCSX_VEHICLE_SCRIPT environment variable; nothing is downloaded.
    /// </summary>
    public partial class SitlSimulationCardViewModel : CardViewModelBase, IDisposable
    {
        public override string Title => "SITL Simulation";
        public override string Description => "Run a simulated vehicle on this computer and connect to it.";
        public override string Icon => "🖥️";

        /// <summary>The stand-in vehicle is an ArduPilot-style quadcopter.</summary>
        public List<string> VehicleTypes { get; } = new() { "Copter" };
        /// <summary>
        /// There is a single entry, so ShowFrameModel is false.
        /// </summary>
        public List<string> FrameModels { get; } = new() { "quad" };

        [ObservableProperty] private string _selectedVehicleType = "Copter";
        [ObservableProperty] private string _selectedFrameModel = "quad";

        /// <summary>The frame row only shows when there is a frame to choose.</summary>
        public bool ShowFrameModel => FrameModels.Count > 1;

        /// <summary>
        /// Choosing an entry copies its values into the editable fields below. The constructor
        /// selects the first entry.
        /// </summary>
        public List<PresetLocation> PresetLocations { get; } = new()
        {
            new("CMAC (Canberra)", "Canberra Model Aircraft Club field", -35.363261, 149.165230, 584, 353),
            new("Seoul (Yeouido)", "Yeouido Hangang Park", 37.526200, 126.934500, 15, 0),
            new("Daejeon (KARI)", "Korea Aerospace Research Institute", 36.374600, 127.363500, 75, 90),
            new("Jeju (Airport)", "Jeju International Airport", 33.510600, 126.491300, 36, 70),
        };

        [ObservableProperty] private PresetLocation? _selectedPresetLocation;
        [ObservableProperty] private double _latitude;
        [ObservableProperty] private double _longitude;
        [ObservableProperty] private double _altitude;
        [ObservableProperty] private double _heading;

        /// <summary>
        /// The simulator comes with the repository, so there is never a download; the card's
        /// download progress block stays hidden.
        /// </summary>
        public bool IsDownloading => false;
        public double DownloadProgress => 0;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEditLocation), nameof(CanEditSettings))]
        [NotifyCanExecuteChangedFor(nameof(StartSimulationCommand), nameof(StopSimulationCommand))]
        private bool _isRunning;

        [ObservableProperty] private string _outputLog = "";

        public bool CanEditLocation => !IsRunning;
        public bool CanEditSettings => !IsRunning;

        /// <summary>
        /// The simulator started by this card. It is cleared by Stop or by its exit, and the
        /// connect loop compares against it to detect either.
        /// </summary>
        private Process? _process;
        private readonly List<string> _logLines = new();
        private const int MaxLogLines = 200;

        public SitlSimulationCardViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
            // Setting the selection runs OnSelectedPresetLocationChanged, which fills in the
            // location fields.
            SelectedPresetLocation = PresetLocations[0];
        }

        partial void OnSelectedPresetLocationChanged(PresetLocation? value)
        {
            // A cleared selection keeps the values already typed in.
            if (value is null) return;
            Latitude = value.Latitude;
            Longitude = value.Longitude;
            Altitude = value.Altitude;
            Heading = value.Heading;
        }

        partial void OnIsRunningChanged(bool value) => MainViewModel.NotifyCanConnectChanged();

        public void NotifyPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsConnected));
        }

        /// <summary>
        /// vehicle.js from GCSX_VEHICLE_SCRIPT, else stubs/vehicle/vehicle.js in the first folder
        /// upward from the program folder that has it; null if neither exists.
        /// </summary>
        public static string? FindVehicleScript()
        {
            // A variable that names a missing file gives null; the folder search is not used then.
            var configured = Environment.GetEnvironmentVariable("GCSX_VEHICLE_SCRIPT");
            if (!string.IsNullOrWhiteSpace(configured))
                return File.Exists(configured) ? Path.GetFullPath(configured) : null;

            // Walks up through every parent folder to the root.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "stubs", "vehicle", "vehicle.js");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private bool CanStart() => !IsRunning;

        [RelayCommand(CanExecute = nameof(CanStart))]
        private async Task StartSimulationAsync()
        {
            // Repeats the CanExecute check for calls that bypass the command.
            if (IsRunning) return;
            if (MainViewModel.IsConnected)
            {
                AppendLog("먼저 현재 기체와의 연결을 끊으세요.");
                return;
            }

            var script = FindVehicleScript();
            if (script is null)
            {
                AppendLog("시뮬레이터(stubs/vehicle/vehicle.js)를 찾지 못했습니다. GCSX_VEHICLE_SCRIPT에 경로를 지정하세요.");
                return;
            }
            var scriptDir = Path.GetDirectoryName(script)!;
            // Without node_modules the script cannot start, so the card stops here with a hint.
            if (!Directory.Exists(Path.Combine(scriptDir, "node_modules")))
            {
                AppendLog($"시뮬레이터 의존 패키지가 없습니다. '{scriptDir}'에서 npm install을 실행하세요.");
                return;
            }

            int port = FreeTcpPort();
            // Invariant culture keeps '.' as the decimal separator, for example
            // "-35.3632610,149.1652300,584.0".
            string home = string.Join(",",
                Latitude.ToString("F7", CultureInfo.InvariantCulture),
                Longitude.ToString("F7", CultureInfo.InvariantCulture),
                Altitude.ToString("F1", CultureInfo.InvariantCulture));

            // Redirecting output needs UseShellExecute false. ArgumentList passes each entry as
            // one argument, so paths with spaces need no quoting.
            var psi = new ProcessStartInfo("node")
            {
                WorkingDirectory = scriptDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add("--port");
            psi.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));
            psi.ArgumentList.Add("--home");
            psi.ArgumentList.Add(home);
            psi.ArgumentList.Add("--heading");
            psi.ArgumentList.Add(Heading.ToString("F1", CultureInfo.InvariantCulture));

            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // A null Data marks the end of the stream. Lines are posted to the UI thread because
            // AppendLog changes the bound OutputLog.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Dispatcher.UIThread.Post(() => AppendLog(e.Data)); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) Dispatcher.UIThread.Post(() => AppendLog(e.Data)); };
            // The handler captures this process, so an exit event from an earlier run can be told
            // apart in OnProcessExited.
            process.Exited += (_, _) => Dispatcher.UIThread.Post(() => OnProcessExited(process));

            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                // Neither _process nor IsRunning has been set yet, so disposing is all the cleanup
                // needed.
                process.Dispose();
                AppendLog("시뮬레이터를 시작하지 못했습니다 (node 필요): " + ex.Message);
                return;
            }
            // Asynchronous reading can begin only after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _process = process;
            IsRunning = true;
            AppendLog($"시뮬레이터 시작: {SelectedVehicleType}, 위치 {home}, TCP 127.0.0.1:{port}");

            // The simulator needs a moment to open its port; connecting is retried until it
            // accepts, the process ends or about ten seconds pass.
            MainViewModel.StatusText = $"Connecting to SITL 127.0.0.1:{port}...";
            Exception? last = null;
            // A Stop while waiting clears _process, which ends the loop.
            for (int attempt = 0; attempt < 40 && ReferenceEquals(_process, process) && !process.HasExited; attempt++)
            {
                try
                {
                    // Task.Run keeps the connect attempt off the UI thread.
                    await Task.Run(() => MainViewModel.MavLinkService.ConnectTcp("127.0.0.1", port));
                    AppendLog("시뮬레이터에 연결했습니다.");
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    await Task.Delay(250);
                }
            }
            // Stop or the exit handler has already dealt with this process.
            if (!ReferenceEquals(_process, process)) return;
            AppendLog("시뮬레이터에 연결하지 못했습니다: " + (last?.Message ?? "프로세스가 종료됨"));
            MainViewModel.StatusText = "SITL connection failed";
            await StopSimulationAsync();
        }

        [RelayCommand(CanExecute = nameof(IsRunning))]
        private async Task StopSimulationAsync()
        {
            // This disconnects whatever link is open, before the process is ended.
            if (MainViewModel.IsConnected)
                await MainViewModel.DisconnectCommand.ExecuteAsync(null);
            KillProcess();
        }

        private void OnProcessExited(Process process)
        {
            // Ignores exits of processes that have been replaced or already stopped.
            if (!ReferenceEquals(process, _process)) return;
            int? code = null;
            // ExitCode can throw; the log then shows "?".
            try { code = process.ExitCode; } catch { }
            AppendLog($"시뮬레이터가 종료되었습니다 (exit {code?.ToString(CultureInfo.InvariantCulture) ?? "?"}).");
            process.Dispose();
            _process = null;
            IsRunning = false;
        }

        private void KillProcess()
        {
            var process = _process;
            if (process is null) return;
            try
            {
                if (!process.HasExited)
                {
                    // Also ends processes that node started. The wait is capped at 3 s.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
            }
            catch (Exception ex)
            {
                AppendLog("시뮬레이터 종료 실패: " + ex.Message);
            }
            // The Exited handler posted to the UI thread finds _process cleared and does nothing.
            _process = null;
            process.Dispose();
            IsRunning = false;
        }

        /// <summary>
        /// Port 0 lets the system pick an unused loopback port; the listener is stopped so the
        /// simulator can bind to it.
        /// </summary>
        private static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void AppendLog(string line)
        {
            _logLines.Add(line);
            // Keeps only the newest 200 lines; at 201 lines the oldest one is removed.
            if (_logLines.Count > MaxLogLines) _logLines.RemoveRange(0, _logLines.Count - MaxLogLines);
            OutputLog = string.Join(Environment.NewLine, _logLines);
        }

        /// <summary>Ends the simulator when the program closes.</summary>
        public void Dispose() => KillProcess();
    }
}
