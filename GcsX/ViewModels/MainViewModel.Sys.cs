/*
 * Samples system and process CPU and memory use for the status bar on a timer whose interval
 * follows UpdateSpeed, and on the first tick starts a background thread that appends a resource
 * line to a log file every cycle. CPU figures are deltas between the current reading and the
 * previous one kept in fields, so the first sample after start always reads 0. It also shows HUD
 * alerts that clear themselves after 10 seconds, supplies armed text/color and a cached
 * flight-mode list chosen by vehicle type, and resets alarm cooldown state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using GcsX.Services;
using GcsX.Models;
using GcsX.Utils;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MAVLink;

namespace GcsX.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// UpdateSpeed is matched by exact string: "High", "Normal", "Low" or "Paused".
        /// </summary>
        public bool IsUpdateSpeedHigh => UpdateSpeed == "High";
        public bool IsUpdateSpeedNormal => UpdateSpeed == "Normal";
        public bool IsUpdateSpeedLow => UpdateSpeed == "Low";
        public bool IsUpdateSpeedPaused => UpdateSpeed == "Paused";

        [RelayCommand]
        private void RefreshNow()
        {
            // Same sampling as the timer tick, without starting the watchdog.
            SystemCpuUsage = CalculateSystemCpuUsage();
            ProcessCpuUsage = CalculateProcessCpuUsage();
            UpdateMemoryUsage();

            CpuStatusText = $"{SystemCpuUsage:0}% ({ProcessCpuUsage:0}%)";
            CpuTooltipText = $"System CPU: {SystemCpuUsage:F0}% | GCS: {ProcessCpuUsage:F1}%";
        }

        [RelayCommand]
        private void SetUpdateSpeed(string speed)
        {
            UpdateSpeed = speed;
        }

        private void ApplyUpdateSpeed()
        {
            // Does nothing until the timer has been created.
            if (_sysMonitorTimer == null) return;

            // Example: "Low" sets a 4-second interval. "Paused" stops the timer and returns, and
            // any unknown string leaves it unchanged.
            switch (UpdateSpeed)
            {
                case "High":
                    _sysMonitorTimer.Interval = TimeSpan.FromSeconds(0.5);
                    break;
                case "Normal":
                    _sysMonitorTimer.Interval = TimeSpan.FromSeconds(1);
                    break;
                case "Low":
                    _sysMonitorTimer.Interval = TimeSpan.FromSeconds(4);
                    break;
                case "Paused":
                    _sysMonitorTimer.Stop();
                    return;
                default:
                    return;
            }

            // Starting waits until StartSystemMonitor clears _deferSysMonitorStart, and a running
            // timer is not started twice.
            if (!_deferSysMonitorStart && !_sysMonitorTimer.IsEnabled)
                _sysMonitorTimer.Start();
        }

        private void StartSystemMonitor()
        {
            // The deferral flag is cleared first so ApplyUpdateSpeed can actually start the timer.
            _deferSysMonitorStart = false;
            ApplyUpdateSpeed();
        }

        private double CalculateSystemCpuUsage()
        {
            try
            {
                // On non-Windows platforms system CPU always reads 0.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return 0;

                if (GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime))
                {
                    ulong idle = idleTime.ToTicks();
                    ulong kernel = kernelTime.ToTicks();
                    ulong user = userTime.ToTicks();

                    double? usage = null;
                    // A zero _lastIdleTicks means no baseline yet, so the first reading only
                    // stores one.
                    if (_lastIdleTicks > 0)
                    {
                        ulong idleDelta = idle - _lastIdleTicks;
                        ulong kernelDelta = kernel - _lastKernelTicks;
                        ulong userDelta = user - _lastUserTicks;
                        // 커널 시간에는 유휴 시간이 포함된다.
                        ulong totalDelta = kernelDelta + userDelta;
                        if (totalDelta > 0)
                            usage = 100.0 - idleDelta * 100.0 / totalDelta;
                    }

                    _lastIdleTicks = idle;
                    _lastKernelTicks = kernel;
                    _lastUserTicks = user;

                    if (usage.HasValue)
                        return Math.Clamp(usage.Value, 0, 100);
                }
            }
            catch
            {
            }
            // First sample, failed query or any exception all yield 0.
            return 0;
        }

        private double CalculateProcessCpuUsage()
        {
            try
            {
                TimeSpan cpuTime;
                if (OperatingSystem.IsWindows())
                {
                    if (!GetProcessTimes(CurrentProcessHandle, out long creationTime, out long exitTime, out long kernelTime, out long userTime))
                        return 0;
                    // GetProcessTimes reports 100-nanosecond units, the same unit as TimeSpan
                    // ticks.
                    cpuTime = TimeSpan.FromTicks(kernelTime + userTime);
                }
                else
                {
                    using var proc = Process.GetCurrentProcess();
                    cpuTime = proc.TotalProcessorTime;
                }

                DateTime now = DateTime.UtcNow;
                double? usage = null;
                // The first call only records the baseline time and CPU time.
                if (_lastProcessSampleTime != DateTime.MinValue)
                {
                    double cpuMs = (cpuTime - _lastProcessCpuTime).TotalMilliseconds;
                    double wallMs = (now - _lastProcessSampleTime).TotalMilliseconds;
                    if (wallMs > 0)
                        usage = cpuMs / (wallMs * Environment.ProcessorCount) * 100.0;
                }

                _lastProcessCpuTime = cpuTime;
                _lastProcessSampleTime = now;

                if (usage.HasValue)
                    return Math.Clamp(usage.Value, 0, 100);
            }
            catch
            {
            }
            return 0;
        }

        private void UpdateMemoryUsage()
        {
            try
            {
                ulong totalPhys = 0;
                ulong availPhys = 0;
                double memoryLoad = 0;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    var status = new MEMORYSTATUSEX();
                    if (GlobalMemoryStatusEx(status))
                    {
                        totalPhys = status.ullTotalPhys;
                        availPhys = status.ullAvailPhys;
                        memoryLoad = status.dwMemoryLoad;
                    }
                }

                // 조회 실패 시 16GB 중 절반 사용으로 가정한다.
                if (totalPhys == 0)
                {
                    // With no usable reading these fixed values of 16 GB total, 8 GB free and 50%
                    // load are what the texts show.
                    totalPhys = 16UL * 1024 * 1024 * 1024;
                    availPhys = 8UL * 1024 * 1024 * 1024;
                    memoryLoad = 50;
                }

                SystemMemoryUsage = memoryLoad;
                // Used is total minus available, e.g. 16 GiB total with 6 free shows "10.0 / 16.0
                // GB".
                double usedGb = (totalPhys - availPhys) / (1024.0 * 1024 * 1024);
                double totalGb = totalPhys / (1024.0 * 1024 * 1024);
                SystemMemoryText = $"{usedGb:F1} / {totalGb:F1} GB";

                long workingSet;
                if (OperatingSystem.IsWindows())
                {
                    // The working set is 0 when the Windows call fails.
                    workingSet = K32GetProcessMemoryInfo(CurrentProcessHandle, out PROCESS_MEMORY_COUNTERS counters,
                        (uint)Marshal.SizeOf<PROCESS_MEMORY_COUNTERS>())
                        ? (long)counters.WorkingSetSize
                        : 0L;
                }
                else
                {
                    using var proc = Process.GetCurrentProcess();
                    workingSet = proc.WorkingSet64;
                }

                double workingSetMb = workingSet / (1024.0 * 1024);
                ProcessMemoryText = $"{workingSetMb:F0} MB";
                // totalPhys is never 0 here thanks to the fallback, so the division is defined,
                // e.g. 512 MB of 16 GB gives 3.125%.
                double processPercent = (double)workingSet / totalPhys * 100.0;
                ProcessMemoryUsage = Math.Clamp(processPercent, 0, 100);

                MemoryStatusText = $"{SystemMemoryUsage:0}% ({ProcessMemoryUsage:0.#}%)";
                MemoryTooltipText = $"System Memory: {SystemMemoryText} ({SystemMemoryUsage:F0}%) | GCS: {ProcessMemoryText} ({ProcessMemoryUsage:F1}%)";
            }
            catch
            {
                // On an exception only these four values change; the status and tooltip texts keep
                // their previous content.
                SystemMemoryUsage = 0;
                ProcessMemoryUsage = 0;
                SystemMemoryText = "N/A";
                ProcessMemoryText = "N/A";
            }
        }

        private void OnSysMonitorTimerTick(object? sender, EventArgs e)
        {
            // Sampling order matches RefreshNow so both report the same way.
            SystemCpuUsage = CalculateSystemCpuUsage();
            ProcessCpuUsage = CalculateProcessCpuUsage();
            UpdateMemoryUsage();

            CpuStatusText = $"{SystemCpuUsage:0}% ({ProcessCpuUsage:0}%)";
            CpuTooltipText = $"System CPU: {SystemCpuUsage:F0}% | GCS: {ProcessCpuUsage:F1}%";

            // 리소스 워치독 보장 — 별도 타이머 없이 이미 도는 모니터 틱에 편승해 한 번만 띄운다.
            EnsureResourceWatchdog();
        }

        void EnsureResourceWatchdog()
        {
            // Only the first call creates the thread; it runs until the process exits, and
            // IsBackground keeps it from holding the process open.
            if (_resourceWatchdog != null) return;
            _resourceWatchdog = new Thread(ResourceWatchdogLoop)
            {
                IsBackground = true,
                Name = "GcsXResourceWatchdog"
            };
            _resourceWatchdog.Start();
        }

        void ResourceWatchdogLoop()
        {
            string watchdogLog;
            try
            {
                // %APPDATA%\GcsX\settings 폴더에 기록한다.
                string logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GcsX", "settings");
                // If the folder cannot be created the thread ends, and since _resourceWatchdog is
                // already set it is never started again.
                Directory.CreateDirectory(logDir);
                watchdogLog = System.IO.Path.Combine(logDir, "resource_usage.log");
            }
            catch
            {
                // 로그 폴더도 못 만들 지경이면 모니터링을 포기 — 앱 동작에는 영향 없어야 한다.
                return;
            }

            while (true)
            {
                try
                {
                    // UI 스레드에 ping을 보내 실제로 처리되는지 5초 안에 확인.
                    bool uiResponsive;
                    try
                    {
                        var pinged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Background priority means the ping runs only after higher-priority UI
                        // work; not running within 5 seconds logs UIResponsive=False. The wait
                        // blocks only this thread.
                        Dispatcher.UIThread.Post(() => pinged.TrySetResult(),
                            DispatcherPriority.Background);
                        uiResponsive = pinged.Task.Wait(TimeSpan.FromSeconds(5));
                    }
                    catch
                    {
                        uiResponsive = false;
                    }

                    using var proc = Process.GetCurrentProcess();
                    int handles = proc.HandleCount;
                    // Flags 0 and 1 are logged as GDI and USER counts; non-Windows logs -1 for
                    // both.
                    int gdiHandles = OperatingSystem.IsWindows() ? GetGuiResources(proc.Handle, 0) : -1;
                    int userHandles = OperatingSystem.IsWindows() ? GetGuiResources(proc.Handle, 1) : -1;
                    long workingSetMB = proc.WorkingSet64 / (1024 * 1024);
                    // No forced collection, so sampling does not change the heap it measures.
                    long gcHeapMB = GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024);
                    int threads = proc.Threads.Count;
                    int safeRender = string.Equals(
                        Environment.GetEnvironmentVariable("GCSX_SAFE_RENDER"), "1",
                        StringComparison.Ordinal) ? 1 : 0;

                    File.AppendAllText(watchdogLog,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
                        $"SafeRender={safeRender} " +
                        $"UIResponsive={uiResponsive} " +
                        $"Handles={handles} GDI={gdiHandles} USER={userHandles} " +
                        $"WorkingSet={workingSetMB}MB GCHeap={gcHeapMB}MB Threads={threads}\n");
                }
                catch
                {
                    // 한 번 샘플링 실패해도 다음 주기에 계속 시도한다.
                }

                // With the 5-second ping wait, lines are written every 15 to 20 seconds plus
                // sampling time.
                Thread.Sleep(15_000);
            }
        }


        /// <summary>
        /// Shows an alert on the HUD for 10 seconds; each accepted alert restarts that window.
        /// </summary>
        public void ShowHudAlert(string text, byte severity)
        {
            // Only non-empty alerts up to NOTICE severity are shown.
            if (severity > 5 || string.IsNullOrWhiteSpace(text))
                return;

            // A displayed alert is not replaced by one the rules rank lower
            // during the 10-second display window.
            if (!VehicleAlertRules.CanReplaceHudAlert(
                !string.IsNullOrEmpty(HudAlertText), (byte)HudAlertSeverity, severity))
            {
                return;
            }

            // The severity is stored so the next alert can be ranked against it.
            HudAlertText     = text;
            HudAlertSeverity = severity;

            if (_hudAlertClearTimer == null)
            {
                _hudAlertClearTimer = new DispatcherTimer();
            }
            _hudAlertClearTimer.Stop();
            _hudAlertClearTimer.Interval = TimeSpan.FromSeconds(10);
            // Removing before adding keeps exactly one handler attached although this runs for
            // every accepted alert.
            _hudAlertClearTimer.Tick -= OnHudAlertClearTick;
            _hudAlertClearTimer.Tick += OnHudAlertClearTick;
            _hudAlertClearTimer.Start();
        }

        void OnHudAlertClearTick(object? sender, EventArgs e)
        {
            // Only the text is cleared; with it empty the next CanReplaceHudAlert call sees no
            // displayed alert.
            _hudAlertClearTimer?.Stop();
            HudAlertText = string.Empty;
        }

        public string ArmedText => IsArmed ? "ARMED" : "DISARMED";
        public string ArmedColor => IsArmed ? "#FF4D4D" : "#8E8E9F";

        /// <summary>기체 종류(HEARTBEAT type)에 따른 사용 가능한 비행 모드 목록.</summary>
        public List<string> AvailableFlightModes
        {
            get
            {
                byte vtype = _mavLinkService.VehicleType;
                if (vtype == 0) vtype = 2; // MAVLink_Type_Quad fallback

                // The list is rebuilt only when the vehicle type changes; otherwise the same list
                // instance is returned to every caller.
                if (_cachedAvailableFlightModes == null || _cachedFlightModeVehicleType != vtype)
                {
                    _cachedFlightModeVehicleType = vtype;
                    switch (vtype)
                    {
                        case 2:  // MAVLink_Type_Quad
                        case 13: // MAVLink_Type_Hexa
                        case 14: // MAVLink_Type_Octo
                        case 15: // MAVLink_Type_Tri
                        case 4: // MAVLink_Type_Helicopter
                        case 3: // MAVLink_Type_Coaxial
                            // Enum.GetNames returns the names ordered by enum value, which sets
                            // the order of the list.
                            _cachedAvailableFlightModes = Enum.GetNames(typeof(MAVLink.COPTER_MODE)).ToList();
                            break;
                        case 1: // MAVLink_Type_FixedWing
                            _cachedAvailableFlightModes = Enum.GetNames(typeof(MAVLink.PLANE_MODE)).ToList();
                            break;
                        case 10: // MAVLink_Type_GroundRover
                            _cachedAvailableFlightModes = Enum.GetNames(typeof(MAVLink.ROVER_MODE)).ToList();
                            break;
                        case 12: // MAVLink_Type_Submarine
                            _cachedAvailableFlightModes = Enum.GetNames(typeof(MAVLink.SUB_MODE)).ToList();
                            break;
                        // Types not listed above fall back to the copter mode list.
                        default:
                            _cachedAvailableFlightModes = Enum.GetNames(typeof(MAVLink.COPTER_MODE)).ToList();
                            break;
                    }
                }
                return _cachedAvailableFlightModes;
            }
        }

        // 실제 알림원 쿨다운/히스테리시스 상태를 초기화한다 —
        // 재연결·재생 전환 때 이 상태가 남아 있으면 실제 사건이 다시 일어나도 알림이 사라질 수 있다.
        private void ResetVehicleAlarmState()
        {
            _battery1Alarm.Reset();
            _battery2Alarm.Reset();
            _systemStatusAlert.Reset();
            _gpsFixAlert.Reset();
            // Clearing the GPS announce level and time lets the next GPS change be announced
            // again.
            _gpsAnnouncedLevel = 0;
            _gpsAnnouncedTime  = DateTime.MinValue;
            ClearActiveAlert();
        }
    }
}
