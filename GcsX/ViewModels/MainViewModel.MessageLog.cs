/*
 * Derives battery endurance and return-to-home margin from each telemetry sample and the cached
 * parameter dictionary. Maps IMU position parameters to canvas coordinates and adjustability
 * flags, and routes incoming MAVLink packets by message id into the message log, HUD alerts, home
 * position, GPS and calibration handlers. Packet handling can run off the UI thread, so changes to
 * bound state are posted through Dispatcher.UIThread.Post, and the log is trimmed to 100 entries
 * after each add. The rest forwards waypoint commands to Plan when it exists and keeps the
 * sidebar, workspace and middle column widths consistent with each other.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using GcsX.Models;
using GcsX.ViewModels;
using GcsX.Utils;
using System.Diagnostics;
using MAVLink;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Text.Json;
using System.Net.Http;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    // ---------------------------------------------------------------
    // Return-to-Home 여유 시간 계산 (BATT_* 파라미터 + ArduPilot 배터리 보고 기반)
    // ---------------------------------------------------------------

    private void UpdateBatteryEndurance(TelemetryData t, double dt)
    {
        // ── 평균 전류(EMA 필터): 잔여 비행시간 추정용 ──
        if (_hasCurrentEma)
        {
            // Exponential moving average where alpha = dt / (tau + dt); with dt = 1 s and a tau of
            // 9 s, alpha is 0.1, so a jump from 10 A to 20 A moves the average to 11 A on that
            // sample.
            double alpha = dt / (CurrentEmaTauSeconds + dt);
            _currentEmaAmps += alpha * (t.Current - _currentEmaAmps);
        }
        else
        {
            // The first sample seeds the average directly so it does not ramp up from zero.
            _currentEmaAmps = t.Current;
            _hasCurrentEma = true;
        }

        // Capacity counts only when the parameter exists and is positive; the reserve prefers
        // BATT_CRT_MAH, falls back to BATT_LOW_MAH, and stays 0 when neither is positive.
        bool hasCapacity = _parameters.TryGetValue("BATT_CAPACITY", out float capMah) && capMah > 0;
        double reserveMah = 0;
        if (_parameters.TryGetValue("BATT_CRT_MAH", out float crtMah) && crtMah > 0)
            reserveMah = crtMah;
        else if (_parameters.TryGetValue("BATT_LOW_MAH", out float lowMah) && lowMah > 0)
            reserveMah = lowMah;

        // Negative consumed or remaining values mean the vehicle did not report them, and the UI
        // shows a dash.
        bool hasConsumed = t.BatteryConsumedMah >= 0;
        BatteryConsumedText = hasConsumed ? $"{t.BatteryConsumedMah:N0} mAh" : "—";
        BatteryRemainingText = t.BatteryRemainingPct >= 0 ? $"{t.BatteryRemainingPct}%" : "—";

        // 가용 용량(mAh)
        double? usableMah = null;
        // Consumed mAh is preferred over percentage; without it, 5000 mAh at 40% gives 2000 mAh
        // usable. Without BATT_CAPACITY usable capacity stays null and no local estimate is
        // possible.
        if (hasCapacity && hasConsumed)
            usableMah = Math.Max(0f, capMah - t.BatteryConsumedMah);
        else if (hasCapacity && t.BatteryRemainingPct >= 0)
            usableMah = capMah * t.BatteryRemainingPct / 100.0;

        // 현재 기준 예상 잔여 비행시간: 기체가 준 값 우선, 아니면 평균 전류로 추정
        double? flightEstSec = null;
        // A positive flight-controller estimate wins; otherwise usable / current, e.g. 2000 mAh at
        // 20000 mA is 0.1 h = 360 s. Currents at or below 100 mA give no estimate, which keeps
        // near-zero draw from producing huge times.
        bool fcGaveEstimate = t.BatteryTimeRemainingSec > 0;
        double currentMa = _currentEmaAmps * 1000.0;
        if (fcGaveEstimate)
            flightEstSec = t.BatteryTimeRemainingSec;
        else if (usableMah.HasValue && currentMa > 100)
            flightEstSec = usableMah.Value / currentMa * 3600.0;

        // 홈까지 거리(m)
        double? homeDistMeters = null;
        // Coordinates within 1e-7 degrees of 0,0 on both axes are treated as unset home or no fix.
        bool homeSet = Math.Abs(HomeLatitude) > 1e-7 || Math.Abs(HomeLongitude) > 1e-7;
        bool posValid = Math.Abs(t.Latitude) > 1e-7 || Math.Abs(t.Longitude) > 1e-7;
        if (homeSet && posValid)
            homeDistMeters = GeoUtils.HaversineMeters(t.Latitude, t.Longitude, HomeLatitude, HomeLongitude);

        // Distances of 1000 m or more switch to km with two decimals, e.g. 1534 m shows as 1.53
        // km.
        HomeDistanceText = homeDistMeters.HasValue
            ? (homeDistMeters.Value >= 1000 ? $"{homeDistMeters.Value / 1000.0:0.00} km" : $"{homeDistMeters.Value:0} m")
            : "—";

        // 복귀 속도(m/s): WPNAV_SPEED는 cm/s, 현재 지면속도와 비교해 큰 값 사용
        double rtlSpeedMps = 5.0;
        // WPNAV_SPEED is cm/s, converted and clamped to 1–30 m/s with a 5 m/s default. The faster
        // of that and groundspeed is used, so 800 cm/s with 3 m/s groundspeed gives 8 m/s, and
        // 1200 m home takes 150 s.
        if (_parameters.TryGetValue("WPNAV_SPEED", out float wpnavCms) && wpnavCms > 0)
            rtlSpeedMps = Math.Clamp(wpnavCms / 100.0, 1.0, 30.0);
        double returnSpeedMps = Math.Max(t.Groundspeed, rtlSpeedMps);
        double? returnSec = homeDistMeters.HasValue ? homeDistMeters.Value / returnSpeedMps : null;

        // 예비 용량 기준, 전류 그대로 계속 흘렀다고 가정했을 때 몇 초치 전력인지
        double reserveHoverSec = 0;
        // Reserve capacity expressed as seconds at the current average draw: 1000 mAh at 20000 mA
        // is 180 s.
        if (reserveMah > 0 && currentMa > 100)
            reserveHoverSec = reserveMah / currentMa * 3600.0;

        // Margin = endurance − return time − reserve time, e.g. 360 − 150 − 180 = 30 s. It is null
        // when either endurance or distance is unknown; a zero reserve subtracts nothing.
        double? marginSec = (flightEstSec.HasValue && returnSec.HasValue)
            ? flightEstSec.Value - returnSec.Value - reserveHoverSec
            : null;

        // Keeps the raw margin in seconds, null when unknown, next to the formatted text.
        _returnHomeMarginSec = marginSec;

        if (flightEstSec.HasValue)
        {
            BatteryEnduranceText = FormatDuration(flightEstSec.Value);
            // More than 5 minutes is good, more than 2 minutes is warning, anything else is bad.
            BatteryEnduranceColor = flightEstSec.Value > 300 ? HealthGoodColor
                : flightEstSec.Value > 120 ? HealthWarnColor : HealthBadColor;
        }
        else
        {
            BatteryEnduranceText = "—";
            BatteryEnduranceColor = HealthUnknownColor;
        }

        if (marginSec.HasValue)
        {
            double m = marginSec.Value;
            // FormatDuration rejects negatives, so the sign is added separately and the absolute
            // value formatted: −45 s shows as −0:45.
            ReturnMarginText = (m >= 0 ? "+" : "−") + FormatDuration(Math.Abs(m));
            // More than 2 minutes of margin is good, any positive margin is warning, zero or
            // negative is bad.
            ReturnMarginColor = m > 120 ? HealthGoodColor : m > 0 ? HealthWarnColor : HealthBadColor;
        }
        else
        {
            ReturnMarginText = "—";
            ReturnMarginColor = HealthUnknownColor;
        }

        // The endurance panel is shown when at least one of endurance, consumed mAh or home
        // distance is known.
        HasBatteryEndurance = flightEstSec.HasValue || hasConsumed || homeDistMeters.HasValue;

        // NaN temperature means not reported.
        string tempText = double.IsNaN(t.BatteryTemperatureC) ? "—" : $"{t.BatteryTemperatureC:0.0} °C";
        // The current shown here is the smoothed average used in the estimates, not the
        // instantaneous reading.
        BatteryEnduranceDetail =
            $"평균 전류 {_currentEmaAmps:0.0} A (10초 평활)  ·  온도 {tempText}\n" +
            $"용량 {(hasCapacity ? $"{capMah:N0} mAh" : "미설정(BATT_CAPACITY)")}  ·  예비 {(reserveMah > 0 ? $"{reserveMah:N0} mAh" : "미설정")}\n" +
            $"잔여 비행 {BatteryEnduranceText}{(fcGaveEstimate ? " (기체 추정값)" : "")}  ·  홈 복귀 {(returnSec.HasValue ? FormatDuration(returnSec.Value) : "—")} @ {returnSpeedMps:0.0} m/s\n" +
            "※ RTL은 RTL_ALT까지 상승하며 그 상승 소모와 바람은 계산에 포함되지 않습니다. 실제 여유는 더 적습니다.";
    }

    private static string FormatDuration(double seconds)
    {
        // NaN, infinity and negative inputs show a dash; the Min cap keeps TimeSpan.FromSeconds
        // from overflowing. At one hour or more the format is h:mm:ss (3725 s → 1:02:05),
        // otherwise m:ss (75 s → 1:15).
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "—";
        TimeSpan ts = TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds - 1));
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes}:{ts.Seconds:00}";
    }
    // ---------------------------------------------------------------
    // IMU 오프셋 캔버스 좌표 (뷰 바인딩용)
    // ---------------------------------------------------------------
    public double Imu1CanvasX => 150 + Imu1OffsetY * 0.5;
    /// <summary>
    /// Top view centered at 150,150 with 0.5 px per cm: the Y offset moves right and the X offset
    /// moves up, so X = 20 cm draws 10 px above center.
    /// </summary>
    public double Imu1CanvasY => 150 - Imu1OffsetX * 0.5;

    public double Imu2CanvasX => 150 + Imu2OffsetY * 0.5;
    public double Imu2CanvasY => 150 - Imu2OffsetX * 0.5;

    public double Imu3CanvasX => 150 + Imu3OffsetY * 0.5;
    public double Imu3CanvasY => 150 - Imu3OffsetX * 0.5;

    /// <summary>
    /// Side views put Z on the vertical axis; Z is stored with its sign flipped during sync, so a
    /// positive stored Z draws upward.
    /// </summary>
    public double Imu1SideCanvasX => 150 + Imu1OffsetY * 0.5;
    public double Imu1SideCanvasY => 150 - Imu1OffsetZ * 0.5;

    public double Imu2SideCanvasX => 150 + Imu2OffsetY * 0.5;
    public double Imu2SideCanvasY => 150 - Imu2OffsetZ * 0.5;

    public double Imu3SideCanvasX => 150 + Imu3OffsetY * 0.5;
    public double Imu3SideCanvasY => 150 - Imu3OffsetZ * 0.5;


    /// <summary>
    /// Values are the stored centimetre offsets, Z already sign-flipped.
    /// </summary>
    public string Imu1OffsetDetails => $"IMU1 (X: {Imu1OffsetX}cm, Y: {Imu1OffsetY}cm, Z: {Imu1OffsetZ}cm)";
    public string Imu2OffsetDetails => $"IMU2 (X: {Imu2OffsetX}cm, Y: {Imu2OffsetY}cm, Z: {Imu2OffsetZ}cm)";
    public string Imu3OffsetDetails => $"IMU3 (X: {Imu3OffsetX}cm, Y: {Imu3OffsetY}cm, Z: {Imu3OffsetZ}cm)";

    /// <summary>
    /// A parameter counts as set only when present with magnitude above 0.5, so a missing
    /// parameter, 0, or a small fraction all return false.
    /// </summary>
    private bool ParamNonZero(string name)
    {
        return _parameters.TryGetValue(name, out float v) && Math.Abs(v) > 0.5f;
    }

    public bool IsImu1Adjustable => IsConnected;
    /// <summary>
    /// IMU1 needs only a connection; the others also need a non-zero accelerometer id, and each
    /// antenna accepts either of two parameter names.
    /// </summary>
    public bool IsImu2Adjustable => IsConnected && ParamNonZero("INS_ACC2_ID");
    public bool IsImu3Adjustable => IsConnected && ParamNonZero("INS_ACC3_ID");
    public bool IsBaseAntennaAdjustable => IsConnected && (ParamNonZero("GPS1_TYPE") || ParamNonZero("GPS_TYPE"));
    public bool IsRoverAntennaAdjustable => IsConnected && (ParamNonZero("GPS2_TYPE") || ParamNonZero("GPS_TYPE2"));

    /// <summary>
    /// APM 파라미터 dictionary에 값이 채워진 뒤 UI에 보이는 파라미터가 갱신됐을 때 호출.
    /// </summary>
    public void NotifyOffsetAdjustablesChanged()
    {
        // These flags are computed from IsConnected and _parameters, so nothing raises their
        // change notifications automatically; callers must invoke this after those change.
        OnPropertyChanged(nameof(IsImu1Adjustable));
        OnPropertyChanged(nameof(IsImu2Adjustable));
        OnPropertyChanged(nameof(IsImu3Adjustable));
        OnPropertyChanged(nameof(IsBaseAntennaAdjustable));
        OnPropertyChanged(nameof(IsRoverAntennaAdjustable));
    }

    public void SyncInsOffsetsFromParameters()
    {
        // A nested call made while a sync is in progress returns immediately; finally clears the
        // flag even if a setter throws.
        if (_isSyncingInsOffsets) return;
        _isSyncingInsOffsets = true;
        try
        {
            // Parameters are in metres and converted to centimetres, with Z negated. A missing
            // parameter leaves the existing offset unchanged.
            if (_parameters.TryGetValue("INS_POS1_X", out float v1x)) Imu1OffsetX = v1x * 100f;
            if (_parameters.TryGetValue("INS_POS1_Y", out float v1y)) Imu1OffsetY = v1y * 100f;
            if (_parameters.TryGetValue("INS_POS1_Z", out float v1z)) Imu1OffsetZ = -v1z * 100f;

            if (_parameters.TryGetValue("INS_POS2_X", out float v2x)) Imu2OffsetX = v2x * 100f;
            if (_parameters.TryGetValue("INS_POS2_Y", out float v2y)) Imu2OffsetY = v2y * 100f;
            if (_parameters.TryGetValue("INS_POS2_Z", out float v2z)) Imu2OffsetZ = -v2z * 100f;

            if (_parameters.TryGetValue("INS_POS3_X", out float v3x)) Imu3OffsetX = v3x * 100f;
            if (_parameters.TryGetValue("INS_POS3_Y", out float v3y)) Imu3OffsetY = v3y * 100f;
            if (_parameters.TryGetValue("INS_POS3_Z", out float v3z)) Imu3OffsetZ = -v3z * 100f;

            // The canvas coordinates are computed properties, so they are raised explicitly once
            // all nine offsets are written.
            OnPropertyChanged(nameof(Imu1CanvasX));
            OnPropertyChanged(nameof(Imu1CanvasY));
            OnPropertyChanged(nameof(Imu2CanvasX));
            OnPropertyChanged(nameof(Imu2CanvasY));
            OnPropertyChanged(nameof(Imu3CanvasX));
            OnPropertyChanged(nameof(Imu3CanvasY));
            OnPropertyChanged(nameof(Imu1SideCanvasX));
            OnPropertyChanged(nameof(Imu1SideCanvasY));
            OnPropertyChanged(nameof(Imu2SideCanvasX));
            OnPropertyChanged(nameof(Imu2SideCanvasY));
            OnPropertyChanged(nameof(Imu3SideCanvasX));
            OnPropertyChanged(nameof(Imu3SideCanvasY));
        }
        finally
        {
            _isSyncingInsOffsets = false;
        }
    }

    [RelayCommand]
    private void ClearMavLinkMessages()
    {
        // Clears only the in-memory log list; files on disk are untouched.
        MavLinkMessages.Clear();
    }

    [RelayCommand]
    private void ClearGcsLogs()
    {
        // File work runs on a fire-and-forget thread-pool task so the UI is not blocked; the
        // helpers swallow every error. Individual logs are truncated, while files in the logs
        // folder are deleted.
        _ = Task.Run(new System.Action(() =>
        {
            string settingsDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "GcsX", "settings");
            TryClearLogFile(System.IO.Path.Combine(settingsDir, "udp_debug.log"));
            TryClearLogFile(System.IO.Path.Combine(settingsDir, "connection_debug.log"));
            TryClearLogFile(System.IO.Path.Combine(settingsDir, "debug_phases.txt"));

            string userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            TryClearLogFile(System.IO.Path.Combine(userProfile, "connection_debug.log"));

            // 상세 로그 폴더(logs) 내부 파일 지우기
            TryClearLogFolder(Path.Combine(settingsDir, "logs"));

            // 기타 로그 파일 지우기
            TryClearLogFile("app_run.log");
            // Bare file names resolve against the process working directory, so the bare
            // oauth_debug.txt and app_run.log depend on where the app was started; the next call
            // targets the application base directory explicitly.
            TryClearLogFile(Path.Combine(Path.GetTempPath(), "gcsx_pan_profile.log"));
            TryClearLogFile("oauth_debug.txt");
            TryClearLogFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oauth_debug.txt"));
        }));
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            string baseDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "GcsX", "settings");
            // The folder is created first so the file manager always has something to open. Only
            // Windows, Linux and macOS launch a viewer; any failure is ignored silently.
            if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);

            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start("explorer.exe", baseDir);
            }
            else if (OperatingSystem.IsLinux())
            {
                System.Diagnostics.Process.Start("xdg-open", baseDir);
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start("open", baseDir);
            }
        }
        catch (Exception)
        {
        }
    }

    private void TryClearLogFile(string path)
    {
        try
        {
            // Truncates rather than deletes, so the file keeps existing; missing files are skipped
            // and errors ignored.
            if (System.IO.File.Exists(path))
                System.IO.File.WriteAllText(path, string.Empty);
        }
        catch { }
    }

    private void TryClearLogFolder(string dir)
    {
        try
        {
            // Only top-level files are removed and subfolders stay. Each delete is guarded
            // separately so one locked file does not stop the rest.
            if (!System.IO.Directory.Exists(dir)) return;
            string[] files = System.IO.Directory.GetFiles(dir);
            foreach (string f in files)
            {
                try { System.IO.File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    private static (string SevText, string SevColor) GetSeverityInfo(byte severity)
    {
        // MAVLink severities 0–3 share one color; any value above 7 falls back to the MSG label.
        return severity switch
        {
            0 => ("EMERG", "#FF4F5E"),
            1 => ("ALERT", "#FF4F5E"),
            2 => ("CRIT", "#FF4F5E"),
            3 => ("ERROR", "#FF4F5E"),
            4 => ("WARN", "#FF9E3B"),
            5 => ("NOTICE", "#E1E1E6"),
            6 => ("INFO", "#8E8E9F"),
            7 => ("DEBUG", "#5A5A6F"),
            _ => ("MSG", "#8E8E9F")
        };
    }

    public void LogCustomMavLinkMessage(string text, byte severity = SeverityLevel.Info)
    {
        // The label is resolved on the caller's thread; the add and trim are posted to the UI
        // thread because MavLinkMessages is touched from there, and the oldest entries are dropped
        // past 100.
        var (sevText, sevColor) = GetSeverityInfo(severity);

        Dispatcher.UIThread.Post(() =>
        {
            MavLinkMessages.Add(new MavLinkMessageLog
            {
                Message = text,
                Severity = severity,
                Timestamp = DateTime.Now,
                SeverityText = sevText,
                SeverityColor = sevColor
            });

            while (MavLinkMessages.Count > 100)
                MavLinkMessages.RemoveAt(0);
        });
    }

    private void OnFtpParamFallbackAnnounced(string message, byte severity)
    {
        // Fallback announcements go through the same log path, keeping the given severity.
        LogCustomMavLinkMessage(message, severity);
    }

    private void OnMavLinkPacketReceived(MAVLink.MAVLinkMessage packet)
    {
        // Replayed packets count as from the target for display and alerts, but isLiveFromTarget
        // excludes them so calibration handlers react only to live traffic.
        bool isReplayPacket = MavLinkService.IsReplayedPacket;
        bool isFromTargetAutopilot = _mavLinkService.IsFromTargetAutopilot(packet.sysid, packet.compid);
        bool isFromTarget = isReplayPacket || isFromTargetAutopilot;
        bool isLiveFromTarget = !isReplayPacket && isFromTargetAutopilot;

        if (packet.msgid == 253) // STATUSTEXT
        {
            try
            {
                var statusText = (MAVLink.mavlink_statustext_t)packet.data;
                // The text is a fixed-length byte array, so trailing NUL padding is trimmed after
                // ASCII decoding.
                string text = System.Text.Encoding.ASCII.GetString(statusText.text).TrimEnd('\0');

                // Empty or whitespace-only texts are not logged.
                if (string.IsNullOrWhiteSpace(text)) return;

                // 1. 메시지 로그 탭 디스패치
                var (sevText, sevColor) = GetSeverityInfo(statusText.severity);

                Dispatcher.UIThread.Post(() =>
                {
                    MavLinkMessages.Add(new MavLinkMessageLog
                    {
                        Message = text,
                        Severity = statusText.severity,
                        Timestamp = DateTime.Now,
                        SeverityText = sevText,
                        SeverityColor = sevColor
                    });

                    while (MavLinkMessages.Count > 100)
                        MavLinkMessages.RemoveAt(0);

                    // GPS hardware info is captured from any source; pre-arm capture, HUD alerts
                    // and speech require the target vehicle, replay included.
                    TryCaptureGpsHardwareInfo(text);
                    if (isFromTarget)
                        TryCapturePreArmMessage(text, statusText.severity);

                    if (isFromTarget)
                    {
                        ShowHudAlert(text, statusText.severity);
                        // Speech is further gated by the alert setting and by VehicleAlertRules
                        // for this severity and text.
                        if (CanSpeakVehicleAlerts && VehicleAlertRules.ShouldSpeakStatusText(statusText.severity, text))
                        {
                            TtsService.Instance.SpeakAsync("긴급 메시지, " + text, true);
                        }
                    }

                    // Accelerometer calibration prompts are driven only by live target messages
                    // while that calibration runs.
                    if (isLiveFromTarget && Setup.IsAccelCalRunning)
                        Setup.HandleAccelCalStatusText(text);
                });
            }
            catch (Exception) { }
        }
        else if (packet.msgid == 242) // HOME_POSITION
        {
            if (!isFromTarget) return;
            try
            {
                var home = (MAVLink.mavlink_home_position_t)packet.data;
                // Home arrives as degrees × 1e7. Properties are assigned only when the value moves
                // by at least 1e-7, avoiding redundant change notifications.
                double lat = home.latitude / 1e7;
                double lon = home.longitude / 1e7;
                Dispatcher.UIThread.Post(() =>
                {
                    if (Math.Abs(lat - HomeLatitude) >= 1e-7) HomeLatitude = lat;
                    if (Math.Abs(lon - HomeLongitude) >= 1e-7) HomeLongitude = lon;
                });
            }
            catch (Exception) { }
        }
        else if (packet.msgid == 76) // COMMAND_LONG
        {
            // COMMAND_LONG is acted on only during accelerometer calibration and only when the
            // vehicle's addressing passes IsReplyFromTarget; replays are ignored.
            if (!Setup.IsAccelCalRunning) return;
            try
            {
                var cmnd = (MAVLink.mavlink_command_long_t)packet.data;
                if (isReplayPacket || !_mavLinkService.IsReplyFromTarget(packet, cmnd.target_system, cmnd.target_component))
                    return;

                uint cmd = cmnd.command;
                if (cmd == 42429) // MAV_CMD_ACCELCAL_VEHICLE_POS
                {
                    // param1 carries the requested vehicle position and is truncated to an int.
                    int posVal = (int)cmnd.param1;
                    Dispatcher.UIThread.Post(() =>
                    {
                        Setup.HandleAccelCalPosition(posVal);
                    });
                }
            }
            catch (Exception) { }
        }
        else if (packet.msgid == 77) // COMMAND_ACK
        {
            try
            {
                var ack = (MAVLink.mavlink_command_ack_t)packet.data;
                // Every ack is logged, including replays and other systems, before the filter
                // below.
                LogCustomMavLinkMessage($"[COMMAND_ACK] cmd={ack.command}, result={(MAVLink.MAV_RESULT)ack.result}, progress={ack.progress}");
                if (isReplayPacket || !_mavLinkService.IsReplyFromTarget(packet, ack.target_system, ack.target_component))
                    return;

                var result = (MAVLink.MAV_RESULT)ack.result;
                // Both ACCEPTED and IN_PROGRESS count as accepted for NoteGcsCommandAccepted.
                if (result == MAVLink.MAV_RESULT.ACCEPTED || result == MAVLink.MAV_RESULT.IN_PROGRESS)
                    NoteGcsCommandAccepted(ack.command);

                // Preflight calibration acks are forwarded only while the simple accelerometer
                // calibration runs.
                if (ack.command == (ushort)MAVLink.MAV_CMD.PREFLIGHT_CALIBRATION && Setup.IsSimpleCalRunning)
                {
                    var resCal = (MAVLink.MAV_RESULT)ack.result;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        Setup.HandleSimpleAccelCalAck(resCal);
                    });
                }
            }
            catch (Exception) { }
        }
        else if (packet.msgid == 27 || packet.msgid == 116 || packet.msgid == 129)
        {
            // RAW_IMU / SCALED_IMU2 / SCALED_IMU3
            if (!isLiveFromTarget || !Setup.CompassCard.IsCompassCalRunning) return;

            // Compass index follows the message: RAW_IMU is 1, SCALED_IMU2 is 2, SCALED_IMU3 is 3.
            // Samples are forwarded only from live target traffic during compass calibration.
            int compass; float mx, my, mz;
            if (packet.msgid == 27)
            {
                var imu = (MAVLink.mavlink_raw_imu_t)packet.data;
                compass = 1;
                mx = imu.xmag;
                my = imu.ymag;
                mz = imu.zmag;
            }
            else if (packet.msgid == 116)
            {
                var imu2 = (MAVLink.mavlink_scaled_imu2_t)packet.data;
                compass = 2;
                mx = imu2.xmag;
                my = imu2.ymag;
                mz = imu2.zmag;
            }
            else
            {
                var imu3 = (MAVLink.mavlink_scaled_imu3_t)packet.data;
                compass = 3;
                mx = imu3.xmag;
                my = imu3.ymag;
                mz = imu3.zmag;
            }

            Dispatcher.UIThread.Post(() =>
            {
                Setup.CompassCard.HandleMagSample(compass, mx, my, mz);
            });
        }
        else if (packet.msgid == 191) // MAG_CAL_PROGRESS
        {
            if (!isLiveFromTarget) return;
            try
            {
                var prog = (MAVLink.mavlink_mag_cal_progress_t)packet.data;
                // Progress is logged before being handed to Setup on the UI thread; a failed cast
                // is logged at Error severity instead.
                LogCustomMavLinkMessage($"[MAG_CAL_PROGRESS] 수신: compass={prog.compass_id}, pct={prog.completion_pct}%, status={prog.cal_status}");
                Dispatcher.UIThread.Post(() =>
                {
                    Setup.HandleMagCalProgress(prog);
                });
            }
            catch (Exception ex)
            {
                LogCustomMavLinkMessage($"[MAG_CAL_PROGRESS] 에러: {ex.Message}", SeverityLevel.Error);
            }
        }
        else if (packet.msgid == 192) // MAG_CAL_REPORT
        {
            if (!isLiveFromTarget) return;
            try
            {
                var report = (MAVLink.mavlink_mag_cal_report_t)packet.data;
                // Reports are logged with fitness to one decimal and the autosave flag, then
                // handed to Setup on the UI thread.
                LogCustomMavLinkMessage($"[MAG_CAL_REPORT] 수신: compass={report.compass_id}, fitness={report.fitness:0.0}, status={report.cal_status}, autosave={report.autosaved}");
                Dispatcher.UIThread.Post(() =>
                {
                    Setup.HandleMagCalReport(report);
                });
            }
            catch (Exception ex)
            {
                LogCustomMavLinkMessage($"[MAG_CAL_REPORT] 에러: {ex.Message}", SeverityLevel.Error);
            }
        }
        else if (packet.msgid == 25) // GPS_STATUS
        {
            if (!isFromTarget) return;
            try
            {
                var gpsStatus = (MAVLink.mavlink_gps_status_t)packet.data;
                // Target GPS status, replay included, is processed on the UI thread; cast failures
                // are ignored.
                Dispatcher.UIThread.Post(() => HandleGpsStatusMessage(gpsStatus));
            }
            catch (Exception) { }
        }
        else if (packet.msgid == 11045) // ROCK_GPS1_STATUS
        {
            if (!isFromTarget) return;
            try
            {
                var rockGps1 = (MAVLink.mavlink_rock_gps1_status_t)packet.data;
                // Same pattern as GPS_STATUS for the first extended GPS status message.
                Dispatcher.UIThread.Post(() => HandleRockGps1StatusMessage(rockGps1));
            }
            catch (Exception) { }
        }
        else if (packet.msgid == 11046) // ROCK_GPS2_STATUS
        {
            if (!isFromTarget) return;
            try
            {
                var rockGps2 = (MAVLink.mavlink_rock_gps2_status_t)packet.data;
                // Same pattern for the second extended GPS status message.
                Dispatcher.UIThread.Post(() => HandleRockGps2StatusMessage(rockGps2));
            }
            catch (Exception) { }
        }
    }

    [RelayCommand]
    private void ToggleElevationProfile()
    {
        // Flips the flag that shows or hides the elevation profile.
        ShowElevationProfile = !ShowElevationProfile;
    }

    // ---------------------------------------------------------------
    // Waypoint & Mission Planning
    // ---------------------------------------------------------------
    public void AddWaypointAt(double lat, double lon)
    {
        // Waypoint members below forward to Plan; while Plan is null they do nothing.
        Plan?.AddWaypointAt(lat, lon);
    }

    [RelayCommand]
    private void AddWaypoint()
    {
        Plan?.AddWaypointCommand.Execute(null);
    }

    [RelayCommand]
    private void DeleteWaypoint(WaypointItem wp)
    {
        Plan?.DeleteWaypointCommand.Execute(wp);
    }

    [RelayCommand]
    private void ClearWaypoints()
    {
        Plan?.ClearWaypointsCommand.Execute(null);
    }

    [RelayCommand]
    private void MoveWaypointUp(WaypointItem wp)
    {
        Plan?.MoveWaypointUpCommand.Execute(wp);
    }

    [RelayCommand]
    private void MoveWaypointDown(WaypointItem wp)
    {
        Plan?.MoveWaypointDownCommand.Execute(wp);
    }

    public void MoveWaypoint(int from, int to)
    {
        Plan?.MoveWaypoint(from, to);
    }

    public void RenumberWaypoints()
    {
        Plan?.RenumberWaypoints();
    }

    public void RecalculateWaypointMetrics()
    {
        Plan?.RecalculateWaypointMetrics();
    }

    [RelayCommand]
    private async Task UploadMission()
    {
        // Mission commands await Plan's async command so the caller's task completes only when it
        // does.
        if (Plan != null) await Plan.UploadMissionCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task DownloadMission()
    {
        if (Plan != null) await Plan.DownloadMissionCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadWaypointsFromFile()
    {
        if (Plan != null) await Plan.LoadWaypointsFromFileCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task SaveWaypointsToFile()
    {
        if (Plan != null) await Plan.SaveWaypointsToFileCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void ReverseMission()
    {
        Plan?.ReverseMissionCommand.Execute(null);
    }

    [RelayCommand]
    private void BatchSetAltitude(object alt)
    {
        Plan?.BatchSetAltitudeCommand.Execute(alt);
    }

    [RelayCommand]
    private void BatchSetFrame(string frame)
    {
        Plan?.BatchSetFrameCommand.Execute(frame);
    }

    [RelayCommand]
    private void ToggleWorkspace()
    {
        IsWorkspaceExpanded = !IsWorkspaceExpanded;
    }

    [RelayCommand]
    private void ToggleLeftPanelPin()
    {
        IsLeftPanelPinned = !IsLeftPanelPinned;
        // The pin state is saved to the app config right away.
        SaveAppConfig();
    }

    public string LeftPanelPinIcon => IsLeftPanelPinned ? "🔒" : "🔓";

    public string LeftPanelPinTooltip
    {
        get
        {
            // Tooltip text follows the current UI language.
            if (!IsKoreanLanguage)
                return IsLeftPanelPinned ? "Pinned (click to set to Auto-hide)" : "Auto-hide (click to Pin)";
            return IsLeftPanelPinned ? "고정됨 (클릭 시 자동접기로 전환)" : "자동접기 (클릭 시 고정으로 전환)";
        }
    }

    public Avalonia.Controls.GridLength LeftColumnWidth
    {
        get => _leftColumnWidth;
        set
        {
            // SetProperty returns false for an unchanged value, so nothing below runs. During
            // sidebar animation only _leftPanelWidth follows, so intermediate frames do not
            // overwrite the expanded width. When expanded, workspace = outer − 26 with a minimum
            // of 166: 300 → 274, 180 → 166.
            if (SetProperty(ref _leftColumnWidth, value))
            {
                if (value.IsAbsolute)
                {
                    _leftPanelWidth = value.Value;
                    if (!_isAnimatingSidebar)
                    {
                        _expandedSidebarWidth = value.Value;
                        if (IsWorkspaceExpanded)
                        {
                            double wsWidth = Math.Max(166, value.Value - 26);
                            _lastWorkspaceWidth = wsWidth;
                            WorkspaceColumnWidth = new Avalonia.Controls.GridLength(wsWidth);
                        }
                    }
                }
            }
        }
    }

    public double LeftPanelWidth
    {
        get => _expandedSidebarWidth;
        set
        {
            _expandedSidebarWidth = value;
            // The stored expanded width is applied to the column only while the workspace is
            // expanded.
            if (IsWorkspaceExpanded) LeftColumnWidth = new Avalonia.Controls.GridLength(value);
        }
    }

    private void UpdateOuterWidthFromInner()
    {
        // Skipped during animation and while config loads. Expanded outer width is workspace + 26
        // (274 → 300), which round-trips with the LeftColumnWidth setter; collapsed is the 24 px
        // strip.
        if (_isAnimatingSidebar || _isConfigLoading) return;
        double newOuter = 24;
        if (IsWorkspaceExpanded)
        {
            newOuter = _lastWorkspaceWidth + 26;
        }
        _expandedSidebarWidth = newOuter;
        LeftColumnWidth = new Avalonia.Controls.GridLength(newOuter);
    }

    private void UpdateMiddleColumnWidthForStates()
    {
        // Restores the remembered middle column width.
        MiddleColumnWidth = new Avalonia.Controls.GridLength(_lastMiddleColumnWidth);
    }

    private double GetSidebarTargetWidth(bool connExpanded, bool wsExpanded)
    {
        // Collapsed gives the 24 px strip; expanded gives the last workspace width plus 26.
        if (!wsExpanded) return 24;
        return _lastWorkspaceWidth + 26;
    }

    /// <summary>
    /// The expanded minimum 192 is the workspace minimum 166 plus 26; collapsed, both bounds pin
    /// the column to 24. The middle column keeps 250 px only while parameter columns or the flight
    /// area are shown.
    /// </summary>
    public double LeftColumnMinWidth => IsWorkspaceExpanded ? 192 : 24;
    public double LeftColumnMaxWidth => IsWorkspaceExpanded ? 506 : 24;
    public double ConnectionMinWidth => 0;
    public double WorkspaceMinWidth => IsWorkspaceExpanded ? 166 : 0;
    public double MiddleColumnMinWidth => ShowParameterColumns || ShowFlightArea ? 250 : 0;
}
