/*
 * Loads a flight log in the background and turns it into state for an analysis window. That state
 * covers message groups and fields for charting, event and mode lists, automatic health
 * diagnostics, a GPS flight path, the recorded mission, extracted parameters and a time-slider
 * readout. LoadLogAsync, started from the constructor, parses off the UI thread and then posts one
 * UI-thread action that fills the collections and then runs diagnostics, flight-path and mission
 * extraction, and state-sampler setup, in that order. Chart series follow field check boxes and
 * graph profiles, and the slider calls UpdateScrubState with seconds from the flight's start. The
 * mission commands hand the recovered mission to a file or to the plan screen through the Main
 * view model, and Dispose cancels the token shared by parsing and the posted update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using GcsX.Utils;
using System.Collections.ObjectModel;

namespace GcsX.ViewModels;

public partial class LogAnalysisViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty] private string _outputText = "";

    /// <summary>
    /// True from the start of LoadLogAsync until its finally block, and that block can run before
    /// the posted UI-thread action has filled the collections.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Percent value, set from the parser's progress callback, which multiplies the reported value
    /// by 100, so 0.25 becomes 25.
    /// </summary>
    [ObservableProperty]
    private double _loadingProgress;

    /// <summary>
    /// Set together with ErrorMessage only when loading throws something other than cancellation,
    /// including the invalid-data exception raised for an empty parse result.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Selecting a message group expands it through OnSelectedItemChanged; other item types leave
    /// the tree unchanged.
    /// </summary>
    [ObservableProperty]
    private object? _selectedItem;

    /// <summary>
    /// Gates the wall-clock readout in UpdateScrubState; it is copied from the parse result along
    /// with LogStartDateTime.
    /// </summary>
    [ObservableProperty]
    private bool _hasLogTimeOffset;

    /// <summary>
    /// True only when BuildFlightPath found at least two usable points.
    /// </summary>
    [ObservableProperty]
    private bool _hasFlightPath;
    [ObservableProperty]
    private bool _showMap;
    /// <summary>
    /// ShowDiagnostics and ShowMission are mutually exclusive: turning either on turns the other
    /// off in their change handlers.
    /// </summary>
    [ObservableProperty]
    private bool _showDiagnostics;

    // 자동 진단 기준 (1.6)
    private const double VibeWarn = 30;
    /// <summary>
    /// Vibration limits are in m/s/s and are compared with strict greater-than, like the EKF ratio
    /// limits, so a vibration peak of exactly 30 stays Ok while 30.1 is a Warning.
    /// </summary>
    private const double VibeProblem = 60;
    private const double EkfWarn = 0.5;
    private const double EkfProblem = 0.8;
    /// <summary>
    /// Satellite limits are lower bounds checked with strict less-than. A minimum of 9 or more is
    /// Ok, 6 to 8 is a Warning, and below 6 is a Problem.
    /// </summary>
    private const int SatsWarn = 9;
    private const int SatsProblem = 6;
    /// <summary>
    /// HDOP limits are upper bounds. A worst HDOP of 2.5 is a Warning, and anything above 3.0 is a
    /// Problem.
    /// </summary>
    private const double HdopWarn = 2.0;
    private const double HdopProblem = 3.0;

    private const string None = "—";
    /// <summary>
    /// Upper bound on ScrubMessages entries, passed to the sampler on every rebuild of the message
    /// list.
    /// </summary>
    private const int ScrubMessageLimit = 100;

    /// <summary>
    /// Raised from ExtractFlightData inside the posted UI-thread action, after FlightPath, the
    /// mission and HasFlightPath are all set, so handlers can read them.
    /// </summary>
    public event Action? FlightDataReady;
    /// <summary>
    /// FlightPath must be assigned before HasFlightPath and the event fire, and before
    /// BuildStateSampler runs, because that method takes the slider origin from the first path
    /// point.
    /// </summary>
    private void ExtractFlightData(LogData logData)
    {
        FlightPath = BuildFlightPath(logData);
        ExtractMission(logData);
        HasFlightPath = FlightPath.Count > 1;
        FlightDataReady?.Invoke();
    }

    /// <summary>
    /// Returns the points of the first group that yields more than one valid point. Groups whose
    /// names start with GPS are tried in log order before POS, and an empty list means no group
    /// qualified.
    /// </summary>
    private static List<GeoPoint> BuildFlightPath(LogData logData)
    {
        foreach (var group in logData.Groups.Where(g => g.Name.StartsWith("GPS", StringComparison.OrdinalIgnoreCase))
                     .Concat(logData.Groups.Where(g => g.Name.Equals("POS", StringComparison.OrdinalIgnoreCase))))
        {
            // Field names are matched case-insensitively, and longitude accepts either of two
            // spellings.
            var latField = group.Fields.FirstOrDefault(f => f.Name.Equals("Lat", StringComparison.OrdinalIgnoreCase));
            var lonField = group.Fields.FirstOrDefault(f =>
                f.Name.Equals("Lng", StringComparison.OrdinalIgnoreCase) ||
                f.Name.Equals("Lon", StringComparison.OrdinalIgnoreCase));
            if (latField == null || lonField == null) continue;

            var altField = group.Fields.FirstOrDefault(f =>
                f.Name.Equals("Alt", StringComparison.OrdinalIgnoreCase));

            // Only indexes present in both latitude and longitude are used; extra samples in the
            // longer field are dropped.
            int n = Math.Min(latField.Values.Count, lonField.Values.Count);
            var points = new List<GeoPoint>(n);
            for (int i = 0; i < n; i++)
            {
                double lat = ScaleDegrees(latField.Values[i]);
                double lon = ScaleDegrees(lonField.Values[i]);
                // A 0,0 pair is skipped, and anything outside ±90/±180 after scaling is dropped,
                // so the path only carries coordinates within range.
                if (lat == 0 && lon == 0) continue;
                if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
                // Time comes from the latitude field's timestamps and altitude from Alt when
                // present. Either falls back to 0 when it is missing or shorter than the
                // coordinate arrays.
                double t = i < latField.Timestamps.Count ? latField.Timestamps[i] : 0;
                double alt = altField != null && i < altField.Values.Count ? altField.Values[i] : 0;
                points.Add(new GeoPoint(lat, lon, t, alt));
            }
            // Two points are needed to draw a line, so a group with zero or one point is passed
            // over for the next one.
            if (points.Count > 1) return points;
        }
        return new List<GeoPoint>();
    }

    /// <summary>
    /// Values beyond 180 in magnitude are treated as degrees times 10^7, so 374512345 becomes
    /// 37.4512345, while 37.45 passes through unchanged.
    /// </summary>
    private static double ScaleDegrees(double v) => Math.Abs(v) > 180 ? v / 1e7 : v;

    /// <summary>
    /// Returns the first group in log order whose name equals any given name or begins with that
    /// name plus '[', so GPS also matches GPS[0]. The order of the names passed in does not set
    /// priority.
    /// </summary>
    private static LogGroupData? FindGroup(LogData logData, params string[] names) =>
        logData.Groups.FirstOrDefault(g => names.Any(n =>
            g.Name.Equals(n, StringComparison.OrdinalIgnoreCase) ||
            g.Name.StartsWith(n + "[", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A null group yields null, so FindField(FindGroup(...)) needs no separate check. When several
    /// names match, field order in the group decides.
    /// </summary>
    private static LogFieldData? FindField(LogGroupData? group, params string[] names)
    {
        if (group == null) return null;
        return group.Fields.FirstOrDefault(f => names.Any(n => f.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Runs every check into one list and appends a summary item. It then publishes three views of
    /// that list: the sorted Diagnostics collection, a count summary and a multi-line text report.
    /// </summary>
    private void GenerateAutoDiagnosticReport(LogData logData)
    {
        var report = new List<LogDiagnosticItem>();
        CheckGps(logData, report);
        CheckVibration(logData, report);
        CheckEkf(logData, report);
        CheckBattery(logData, report);
        CheckErrors(logData, report);

        // 기본 요약 — 항상 맨 위
        report.Add(new LogDiagnosticItem
        {
            Category = "요약",
            Severity = DiagnosticSeverity.Ok,
            Message = $"{logData.Rows.Count:N0}행 파싱, 이벤트 {logData.Events?.Count ?? 0}건, 모드 변경 {logData.ModeChanges?.Count ?? 0}회",
            Detail = $"{logData.Groups.Count}개 메시지 종류",
        });

        // The summary item has Ok severity, so after sorting it follows every Problem and Warning
        // item and, being added last, the other Ok items too. NoData ranks lowest, and any other
        // severity ranks with Ok.
        Diagnostics.Clear();
        // 위험이 위로 오도록 정렬 (안정 정렬: 같은 등급 안에서는 진단 순서 유지)
        foreach (var item in report.OrderByDescending(i => i.Severity switch
                 {
                     DiagnosticSeverity.Problem => 3,
                     DiagnosticSeverity.Warning => 2,
                     DiagnosticSeverity.NoData => 0,
                     _ => 1,
                 }))
            Diagnostics.Add(item);

        // When at least one Problem or Warning exists, the summary lists both counts plus the Ok
        // count, which includes the summary item. NoData items appear in none of these counts.
        var problemCount = report.Count(i => i.Severity == DiagnosticSeverity.Problem);
        var warnCount = report.Count(i => i.Severity == DiagnosticSeverity.Warning);
        DiagnosticsSummary = (problemCount == 0 && warnCount == 0)
            ? "이상 없음"
            : $"문제 {problemCount} · 주의 {warnCount} · 정상 {report.Count(i => i.Severity == DiagnosticSeverity.Ok)}";

        // The text report keeps check order rather than sorted order: one line per item, with the
        // icon, category and message, and the detail in parentheses when it is not empty.
        AutoDiagnosticReport = string.Join(Environment.NewLine,
            report.Select(i => $"{i.Icon} {i.Category}: {i.Message}{(string.IsNullOrEmpty(i.Detail) ? "" : $" ({i.Detail})")}"));
    }

    /// <summary>
    /// Adds a satellite item, or NoData, and a second quality item only when HDOP samples exist.
    /// Both read the first GPS group found.
    /// </summary>
    private static void CheckGps(LogData logData, List<LogDiagnosticItem> items)
    {
        var gps = FindGroup(logData, "GPS");
        var sats = FindField(gps, "NSats", "Sats");
        var hdop = FindField(gps, "HDop", "HDp");

        if (sats == null || sats.Values.Count == 0)
        {
            items.Add(new LogDiagnosticItem { Category = "GPS", Severity = DiagnosticSeverity.NoData, Message = "GPS 위성 데이터 없음" });
        }
        else
        {
            var max = sats.Values.Max();
            // The minimum ignores non-positive samples, and if none are positive it becomes 0,
            // which rates as a Problem. Example: samples 0, 7 and 12 give a minimum of 7 and a
            // maximum of 12, which is a Warning.
            var min = sats.Values.Where(v => v > 0).DefaultIfEmpty(0).Min();
            var sev = min < SatsProblem ? DiagnosticSeverity.Problem : min < SatsWarn ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok;
            items.Add(new LogDiagnosticItem
            {
                Category = "GPS",
                Severity = sev,
                Message = sev == DiagnosticSeverity.Ok ? "위성 수 양호" : $"비행 중 위성 수가 {min:F0}까지 떨어짐",
                Detail = $"최소 {min:F0} / 최대 {max:F0}개",
            });
        }

        if (hdop != null && hdop.Values.Count > 0)
        {
            // The worst HDOP ignores non-positive samples, so all-zero data gives 0 and rates Ok.
            var maxHdop = hdop.Values.Where(v => v > 0).DefaultIfEmpty(0).Max();
            var hdopSev = maxHdop > HdopProblem ? DiagnosticSeverity.Problem : maxHdop > HdopWarn ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok;
            items.Add(new LogDiagnosticItem
            {
                Category = "GPS 품질",
                Severity = hdopSev,
                Message = hdopSev == DiagnosticSeverity.Ok ? "HDOP 양호" : $"HDOP가 {maxHdop:F1}까지 악화",
                Detail = $"최대 HDOP {maxHdop:F2}",
            });
        }
    }

    /// <summary>
    /// Rates the largest peak across the three vibration axes and separately flags any
    /// accelerometer clipping as a Problem. A missing VIBE group, or no usable axis data, yields
    /// NoData and skips the clipping check.
    /// </summary>
    private static void CheckVibration(LogData logData, List<LogDiagnosticItem> items)
    {
        var vibe = FindGroup(logData, "VIBE");
        if (vibe == null)
        {
            items.Add(new LogDiagnosticItem { Category = "진동", Severity = DiagnosticSeverity.NoData, Message = "VIBE 메시지 없음" });
            return;
        }

        double maxVibe = 0;
        string worstAxis = "";
        // Strict greater-than keeps the first axis on ties and ignores axes whose peak is not
        // above zero, so all-zero axis data ends as the NoData item below.
        foreach (var axis in new[] { "VibeX", "VibeY", "VibeZ" })
        {
            var f = FindField(vibe, axis);
            if (f == null || f.Values.Count == 0) continue;
            var max = f.Values.Max();
            if (max > maxVibe) { maxVibe = max; worstAxis = axis; }
        }

        if (worstAxis == "")
        {
            items.Add(new LogDiagnosticItem { Category = "진동", Severity = DiagnosticSeverity.NoData, Message = "진동 축 데이터 없음" });
            return;
        }

        // Example: peaks of X 12, Y 18 and Z 41 pick VibeZ at 41, which is above 30 but not above
        // 60, so it is a Warning.
        var sev = maxVibe > VibeProblem ? DiagnosticSeverity.Problem : maxVibe > VibeWarn ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok;
        items.Add(new LogDiagnosticItem
        {
            Category = "진동",
            Severity = sev,
            Message = sev == DiagnosticSeverity.Ok ? "진동 정상 범위" : $"{worstAxis} 진동 과다 — 댐퍼·프로펠러 점검 권장",
            Detail = $"최대 {maxVibe:F1} m/s/s ({worstAxis}), 기준 {VibeWarn:F0}/{VibeProblem:F0}",
        });

        // 가속도계 클리핑 (포화)
        double clipTotal = 0;
        // Sums each clip field's largest sample. Any positive total adds a Problem item after the
        // vibration item.
        foreach (var c in new[] { "Clip0", "Clip1", "Clip2" })
        {
            var f = FindField(vibe, c);
            if (f != null && f.Values.Count > 0) clipTotal += f.Values.Max();
        }
        if (clipTotal > 0)
        {
            items.Add(new LogDiagnosticItem
            {
                Category = "가속도계 클리핑",
                Severity = DiagnosticSeverity.Problem,
                Message = "가속도계가 포화(clipping)됨 — 진동 대책 필요",
                Detail = $"클리핑 카운트 {clipTotal:F0}",
            });
        }
    }

    /// <summary>
    /// Uses the first XKF4 or NKF4 group and reports the largest of four ratio fields with its
    /// label. A label is set only when a ratio is above zero, so all-zero data reports NoData.
    /// </summary>
    private static void CheckEkf(LogData logData, List<LogDiagnosticItem> items)
    {
        var ekf = FindGroup(logData, "XKF4", "NKF4");
        if (ekf == null)
        {
            items.Add(new LogDiagnosticItem { Category = "EKF", Severity = DiagnosticSeverity.NoData, Message = "EKF 상태 메시지 없음" });
            return;
        }

        double maxRatio = 0;
        string worstRatio = "";
        foreach (var (f, label) in new (string, string)[] { ("SV", "속도"), ("SP", "위치"), ("SH", "고도"), ("SM", "지자기") })
        {
            var field = FindField(ekf, f);
            if (field == null || field.Values.Count == 0) continue;
            var max = field.Values.Max();
            if (max > maxRatio) { maxRatio = max; worstRatio = label; }
        }

        if (worstRatio == "")
        {
            items.Add(new LogDiagnosticItem { Category = "EKF", Severity = DiagnosticSeverity.NoData, Message = "EKF 지표 없음" });
            return;
        }

        // Example: SV 0.3, SP 0.62 and SH 0.1 pick the SP label at 0.62, which is above 0.5 but
        // not 0.8, so it is a Warning.
        var sev = maxRatio > EkfProblem ? DiagnosticSeverity.Problem : maxRatio > EkfWarn ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok;
        items.Add(new LogDiagnosticItem
        {
            Category = "EKF",
            Severity = sev,
            Message = sev == DiagnosticSeverity.Ok ? "EKF 추정 안정적" : $"{worstRatio} 추정 오차 상승 (최대 {maxRatio:F2})",
            Detail = $"기준 {EkfWarn:F1} 주의 / {EkfProblem:F1} 위험",
        });
    }

    /// <summary>
    /// Looks for the first BAT, CURR or POWR group and a voltage field in it. Current, when found
    /// in the same group, is added as an Ok item and never raises severity.
    /// </summary>
    private static void CheckBattery(LogData logData, List<LogDiagnosticItem> items)
    {
        var bat = FindGroup(logData, "BAT", "CURR", "POWR");
        var volt = FindField(bat, "Volt", "Volts", "V");
        if (volt == null || volt.Values.Count == 0)
        {
            items.Add(new LogDiagnosticItem { Category = "배터리", Severity = DiagnosticSeverity.NoData, Message = "배터리 전압 데이터 없음" });
            return;
        }

        // Samples of 1 V or less are discarded before taking the minimum and maximum, so zero
        // readings do not drag the minimum down.
        var nonZero = volt.Values.Where(v => v > 1).ToList();
        if (nonZero.Count == 0)
        {
            items.Add(new LogDiagnosticItem { Category = "배터리", Severity = DiagnosticSeverity.NoData, Message = "유효한 전압 값 없음" });
            return;
        }

        var min = nonZero.Min();
        var max = nonZero.Max();
        // 가장 높은 전압으로 셀 수 추정 후 셀당 전압 평가
        var cells = Math.Max(1, (int)Math.Round(max / 4.2));
        // The cell count is the maximum voltage divided by 4.2, rounded, and at least 1; the
        // per-cell value uses the minimum. Example: a maximum of 16.8 V gives 4 cells, and a
        // minimum of 13.6 V gives 3.40 V per cell, a Warning because it is below 3.5 but not below
        // 3.3.
        var perCell = min / cells;
        var sev = perCell < 3.3 ? DiagnosticSeverity.Problem : perCell < 3.5 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Ok;
        items.Add(new LogDiagnosticItem
        {
            Category = "배터리",
            Severity = sev,
            Message = sev == DiagnosticSeverity.Ok ? "전압 정상 범위" : $"최저 셀 전압 {perCell:F2}V — 과방전 확인 필요",
            Detail = $"{min:F2}V ~ {max:F2}V (추정 {cells}S, 셀당 최저 {perCell:F2}V)",
        });

        // Current is searched only in the group that held voltage.
        var curr = FindField(bat, "Curr", "C", "Current");
        if (curr != null && curr.Values.Count > 0)
        {
            items.Add(new LogDiagnosticItem
            {
                Category = "전류",
                Severity = DiagnosticSeverity.Ok,
                Message = "전류 기록됨",
                Detail = $"최대 {curr.Values.Max():F1} A",
            });
        }
    }

    /// <summary>
    /// A null event list counts as no errors. Otherwise the first three error messages are joined
    /// for the detail with a trailing ellipsis when more exist, so five errors show three messages
    /// and ' …'.
    /// </summary>
    private static void CheckErrors(LogData logData, List<LogDiagnosticItem> items)
    {
        var errors = (logData.Events ?? new List<LogEventItem>()).Where(e => e.IsError).ToList();
        if (errors.Count == 0)
        {
            items.Add(new LogDiagnosticItem { Category = "오류 이벤트", Severity = DiagnosticSeverity.Ok, Message = "기록된 오류 없음" });
            return;
        }

        var summary = string.Join(", ", errors.Take(3).Select(e => e.Message));
        items.Add(new LogDiagnosticItem
        {
            Category = "오류 이벤트",
            Severity = DiagnosticSeverity.Problem,
            Message = $"오류 {errors.Count}건 기록됨",
            Detail = summary + (errors.Count > 3 ? " …" : ""),
        });
    }

    /// <summary>AI 패널 열 너비 — 접으면 스트립만 남기고 차트가 넓어진다.</summary>
    public GridLength AiColumnWidth => IsAiPanelExpanded ? new GridLength(320) : new GridLength(24);

    /// <summary>
    /// Changing this also raises AiColumnWidth's notification, so the bound column switches between
    /// 320 and 24 pixels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AiColumnWidth))]
    private bool _isAiPanelExpanded;

    /// <summary>
    /// Owning main view model. The mission commands use it for the file picker, confirmation, the
    /// plan screen and view switching, and report a status message instead when it is null.
    /// </summary>
    [ObservableProperty]
    private MainViewModel? _main;

    /// <summary>
    /// Setting a profile replaces the checked fields; see OnSelectedGraphProfileChanged.
    /// </summary>
    [ObservableProperty]
    private GraphProfile? _selectedGraphProfile;

    [ObservableProperty]
    private bool _showMission;

    /// <summary>
    /// Both mission commands are enabled by this flag, so a change re-evaluates their CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveMissionToFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendMissionToPlanCommand))]
    private bool _hasMission;

    /// <summary>
    /// Full path given to the constructor and handed to the parser. FileName holds only the last
    /// segment, for display and for suggested save names.
    /// </summary>
    private string _filePath = string.Empty;
    [ObservableProperty]
    private string _fileName = string.Empty;
    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<LogMessageGroupViewModel> _messageGroups = new();

    [ObservableProperty]
    private ObservableCollection<ChartSeriesViewModel> _activeSeries = new();

    /// <summary>
    /// Replaced as a whole on load, so one property-change notification covers the new rows.
    /// </summary>
    [ObservableProperty]
    private List<LogRowItem> _logRows = new();
    /// <summary>
    /// MinValue means no start time is known, and UpdateScrubState then shows a dash for the clock.
    /// </summary>
    [ObservableProperty]
    private DateTime _logStartDateTime = DateTime.MinValue;
    /// <summary>
    /// Plain-text form of the diagnostics, built in check order.
    /// </summary>
    [ObservableProperty]
    private string _autoDiagnosticReport = string.Empty;

    /// <summary>GPS 비행경로 (타임바 지도 폴리라인).</summary>
    public List<GeoPoint> FlightPath { get; private set; } = new();
    /// <summary>임무 웨이포인트 (CMD 메시지) — 진행률 위치 조회용.</summary>
    public List<LogWaypoint> Waypoints { get; private set; } = new();

    /// <summary>이상 징후 진단 결과 (위험이 높은 순).</summary>
    public ObservableCollection<LogDiagnosticItem> Diagnostics { get; } = new();
    [ObservableProperty]
    private string _diagnosticsSummary = "";

    /// <summary>
    /// Filled on the UI thread from the parsed event and mode-change lists; each stays empty when
    /// the parser returned null for it.
    /// </summary>
    public ObservableCollection<LogEventItem> LogEvents { get; } = new();
    public ObservableCollection<LogModeChangeItem> LogModeChanges { get; } = new();

    /// <summary>
    /// One token for the lifetime of this view model. It is passed to the parser, checked after
    /// parsing and again inside the posted action, and cancelled by Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Known log field presets organized by related sensor group.
    /// Each fully-qualified field name uses the format "GroupName.FieldName".
    /// Selecting a related graph profile automatically checks these fields and plots them.
    /// </summary>
    public IReadOnlyList<GraphProfile> GraphProfiles { get; } = new List<GraphProfile>
    {
        new("a/None", Array.Empty<string>()),
        new("Attitude/Roll and Pitch", new[] { "ATT.Roll", "ATT.DesRoll", "ATT.Pitch", "ATT.DesPitch" }),
        new("Attitude/Yaw", new[] { "ATT.Yaw", "ATT.DesYaw" }),
        new("Altitude Analysis", new[] { "CTUN.Alt", "CTUN.DAlt", "CTUN.BAlt", "BARO.Alt", "GPS.Alt" }),
        new("Battery/Voltage and Current", new[] { "BAT.Volt", "BAT.VoltR", "BAT.Curr", "CURR.Volt", "CURR.Curr" }),
        new("Throttle", new[] { "CTUN.ThI", "CTUN.ThO", "CTUN.ThH" }),
        new("Vibration/Levels xyz", new[] { "VIBE.VibeX", "VIBE.VibeY", "VIBE.VibeZ" }),
        new("Vibration/Accel Clipping", new[] { "VIBE.Clip", "VIBE.Clip0", "VIBE.Clip1", "VIBE.Clip2" }),
        new("IMU/Accel xyz", new[] { "IMU.AccX", "IMU.AccY", "IMU.AccZ" }),
        new("IMU/Gyro xyz", new[] { "IMU.GyrX", "IMU.GyrY", "IMU.GyrZ" }),
        new("GPS/Quality (NSats, HDop)", new[] { "GPS.NSats", "GPS.HDop" }),
        new("GPS/Speed", new[] { "GPS.Spd", "GPS.VZ", "ARSP.Airspeed" }),
        new("EKF/Velocity NED", new[] { "NKF1.VN", "NKF1.VE", "NKF1.VD", "XKF1.VN", "XKF1.VE", "XKF1.VD" }),
        new("Compass/Mag Field xyz", new[] { "MAG.MagX", "MAG.MagY", "MAG.MagZ" }),
        new("RC Input C1-C4", new[] { "RCIN.C1", "RCIN.C2", "RCIN.C3", "RCIN.C4" }),
        new("Motor Output C1-C8", new[] { "RCOU.C1", "RCOU.C2", "RCOU.C3", "RCOU.C4", "RCOU.C5", "RCOU.C6", "RCOU.C7", "RCOU.C8" }),
    };

    /// <summary>
    /// Recovered mission in the order BuildMission returned it; the save and send commands read
    /// from here.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<LogMissionItem> MissionItems { get; } = new();
    [ObservableProperty]
    private string _missionSummary = "";
    [ObservableProperty]
    private string _missionStatusText = "";

    /// <summary>
    /// True only when LogStateSampler.TryCreate returned a sampler.
    /// </summary>
    [ObservableProperty]
    private bool _hasScrubState;
    [ObservableProperty]
    private string _scrubElapsed = "00:00";
    [ObservableProperty]
    private string _scrubClock = "—";

    /// <summary>슬라이더 위치까지 쌓인 메시지 로그 (1.20, 최근 100개).</summary>
    public ObservableCollection<LogScrubMessage> ScrubMessages { get; } = new();
    [ObservableProperty]
    private string _scrubMode = "—";
    [ObservableProperty]
    private string _scrubArmed = "—";
    /// <summary>
    /// Hex color set together with ScrubArmed: one for armed, one for disarmed, and a third when
    /// the state is unknown.
    /// </summary>
    [ObservableProperty]
    private string _scrubArmedColor = "#B8BCC8";
    [ObservableProperty]
    private string _scrubAltitude = "—";
    [ObservableProperty]
    private string _scrubGroundspeed = "—";
    [ObservableProperty]
    private string _scrubAirspeed = "—";
    [ObservableProperty]
    private string _scrubClimb = "—";
    [ObservableProperty]
    private string _scrubAttitudeRoll = "—";
    [ObservableProperty]
    private string _scrubAttitudePitch = "—";
    [ObservableProperty]
    private string _scrubAttitudeYaw = "—";
    [ObservableProperty]
    private string _scrubGpsFix = "—";
    [ObservableProperty]
    private string _scrubSats = "—";
    [ObservableProperty]
    private string _scrubVoltage = "—";
    [ObservableProperty]
    private string _scrubCurrent = "—";
    [ObservableProperty]
    private string _scrubVibe = "—";
    [ObservableProperty]
    private string _scrubPosition = "—";
    /// <summary>
    /// Numeric copies of the readouts for gauge-style bindings; missing values become 0 instead of
    /// a dash.
    /// </summary>
    [ObservableProperty]
    private double _scrubRoll;
    [ObservableProperty]
    private double _scrubPitch;
    [ObservableProperty]
    private double _scrubYaw;
    [ObservableProperty]
    private double _scrubHudAltitude;
    [ObservableProperty]
    private double _scrubHudAirspeed;
    [ObservableProperty]
    private double _scrubHudGroundspeed;
    [ObservableProperty]
    private double _scrubHudClimbRate;
    /// <summary>
    /// Stick input values read from the sampler, or 0 when absent.
    /// </summary>
    [ObservableProperty]
    private double _scrubRcRoll;
    [ObservableProperty]
    private double _scrubRcPitch;
    [ObservableProperty]
    private double _scrubRcThrottle;
    [ObservableProperty]
    private double _scrubRcYaw;

    /// <summary>
    /// Log time, in seconds, that slider position zero maps to.
    /// </summary>
    private double _scrubOriginS;
    /// <summary>
    /// Index of the message list last shown; UpdateScrubMessages skips rebuilding while the sampler
    /// reports the same index.
    /// </summary>
    private int _lastScrubMessageIndex = -2;

    /// <summary>
    /// Starts loading and returns at once, so callers observe IsLoading, StatusText and later the
    /// collections change rather than awaiting anything.
    /// </summary>
    public LogAnalysisViewModel(string filePath)
    {
        _filePath = filePath;
        FileName = System.IO.Path.GetFileName(filePath);
        // Fire and forget load operation to prevent UI thread stuttering
        _ = Task.Run(LoadLogAsync);
    }

    /// <summary>
    /// Resets the status flags, parses on a thread-pool thread, then hands all collection updates
    /// to the UI thread in one posted action. Cancellation sets a cancelled status; any other
    /// exception sets HasError and the message. The finally block clears IsLoading without waiting
    /// for the posted action.
    /// </summary>
    private async Task LoadLogAsync()
    {
        IsLoading = true;
        StatusText = "Parsing log file...";
        LoadingProgress = 0;
        HasError = false;
        ErrorMessage = null;

        try
        {
            // Both the task and the parser receive the token, and the progress callback runs on
            // the parsing thread.
            var logData = await Task.Run(() => LogParser.ParseLogFile(_filePath, prog =>
            {
                LoadingProgress = prog * 100;
            }, _cts.Token), _cts.Token);

            // Dispose may have run during parsing. Returning here still runs finally, so IsLoading
            // goes false.
            if (_cts.IsCancellationRequested) return;

            // A result with neither rows nor groups is treated as a failure and reaches the
            // general catch, which sets HasError.
            if (logData == null || (logData.Rows.Count == 0 && logData.Groups.Count == 0))
            {
                throw new System.IO.InvalidDataException("The file format is invalid or no valid log rows were found.");
            }

            // 데이터 수집이 끝났으니 컬렉션 갱신은 UI 스레드로 *비동기* 전달 — 일부러 기다리지 않는다
            // (fire-and-forget). Post() 반환 시점에 갱신이 끝난 것은 아니며, 람다 안에서 취소 여부를 다시 확인한다.
            Dispatcher.UIThread.Post(() =>
            {
                if (_cts.IsCancellationRequested) return;

                // Each parsed group becomes a group view model, and each of its fields becomes a
                // field view model holding its values, timestamps, description, parent group and
                // this view model.
                MessageGroups.Clear();
                foreach (var groupData in logData.Groups)
                {
                    var groupVM = new LogMessageGroupViewModel(groupData.Name, this);
                    foreach (var fieldData in groupData.Fields)
                    {
                        var fieldVM = new LogFieldViewModel(fieldData.Name, fieldData.Values, fieldData.Timestamps, groupVM, this, fieldData.Description);
                        groupVM.Fields.Add(fieldVM);
                    }
                    MessageGroups.Add(groupVM);
                }

                LogRows = logData.Rows;

                LogEvents.Clear();
                if (logData.Events != null)
                    foreach (var e in logData.Events) LogEvents.Add(e);
                LogModeChanges.Clear();
                if (logData.ModeChanges != null)
                    foreach (var m in logData.ModeChanges) LogModeChanges.Add(m);

                // These must be set before BuildStateSampler runs, because its first
                // UpdateScrubState call formats the clock from them.
                LogStartDateTime = logData.LogStartDateTime;
                HasLogTimeOffset = logData.HasLogTimeOffset;

                // Populate extracted PARM parameters
                _extractedParameters.Clear();
                // When the same parameter name appears in several rows, the later row's value
                // wins; rows with fewer than three values are skipped.
                foreach (var row in logData.Rows)
                {
                    // Standard PARM layout: [0]="PARM", [1]=Name, [2]=Value
                    if (row.Type == "PARM" && row.Values.Count >= 3)
                    {
                        string paramName = row.Values[1];
                        string paramValue = row.Values[2];
                        _extractedParameters[paramName] = paramValue;
                    }
                }

                // HasParameters is computed from the dictionary, so its notification and the
                // command's CanExecute must be raised by hand after filling it.
                OnPropertyChanged(nameof(HasParameters));
                ViewParametersCommand.NotifyCanExecuteChanged();

                // Order matters here: ExtractFlightData sets FlightPath, which BuildStateSampler
                // reads for the slider origin. The diagnostics depend on neither.
                GenerateAutoDiagnosticReport(logData);
                ExtractFlightData(logData);
                BuildStateSampler(logData);

                StatusText = $"Loaded {System.IO.Path.GetFileName(_filePath)} successfully. {MessageGroups.Count} message types found. {LogRows.Count} lines loaded.";
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves HasError false and ErrorMessage null.
            StatusText = "Parsing cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = $"Failed to parse log: {ex.Message}";
            HasError = true;
            ErrorMessage = $"Failed to parse log file.\n\nError: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Keeps ActiveSeries in step with a field's check box. Checking adds one series with the next
    /// color, and unchecking removes it; a repeated call for the same state changes nothing.
    /// </summary>
    public void OnFieldCheckStateChanged(LogFieldViewModel field)
    {
        if (field.IsChecked)
        {
            // Add to active series
            if (!ActiveSeries.Any(s => s.Field == field))
            {
                // The color is picked by the current series count, so with 8 series already shown
                // the ninth gets index 8, which wraps to the first color.
                var color = GetSeriesColor(ActiveSeries.Count);
                var series = new ChartSeriesViewModel(field, color);
                ActiveSeries.Add(series);
            }
        }
        else
        {
            // Remove from active series
            var series = ActiveSeries.FirstOrDefault(s => s.Field == field);
            if (series != null)
            {
                ActiveSeries.Remove(series);
            }
        }
    }

    /// <summary>
    /// Single selection: the new state is read before all series are cleared, so clicking a
    /// selected series deselects everything, and clicking another selects only that one.
    /// </summary>
    public void ToggleSeriesSelection(ChartSeriesViewModel series)
    {
        bool newState = !series.IsSelected;
        foreach (var s in ActiveSeries)
        {
            s.IsSelected = false;
        }
        series.IsSelected = newState;
    }

    /// <summary>
    /// Eight colors cycled by index modulo 8, so index 10 gives the third color.
    /// </summary>
    private static string GetSeriesColor(int index)
    {
        string[] colors = { "#00E5FF", "#86EFAC", "#FF4F5E", "#FFB454", "#C084FC", "#F472B6", "#FB7185", "#38BDF8" };
        return colors[index % colors.Length];
    }

    /// <summary>
    /// Set by the window host; SendMissionToPlan invokes it after the mission has been handed over.
    /// </summary>
    public Action? RequestCloseWindow { get; set; }

    [RelayCommand]
    private void CloseMission() => ShowMission = false;

    /// <summary>
    /// Refreshes the mission list, HasMission, the waypoints and the summary from one BuildMission
    /// call, and clears any previous save or send status.
    /// </summary>
    private void ExtractMission(LogData logData)
    {
        var items = BuildMission(logData, out int recordings);
        MissionItems.Clear();
        foreach (var item in items) MissionItems.Add(item);
        HasMission = items.Count > 0;
        // Waypoints keeps only items that have a position, with their sequence numbers.
        Waypoints = items.Where(m => m.HasPosition)
            .Select(m => new LogWaypoint { Seq = m.Seq, Lat = m.Lat, Lon = m.Lon, Alt = m.Alt })
            .ToList();
        MissionSummary = BuildMissionSummary(items, recordings);
        MissionStatusText = "";
    }

    /// <summary>
    /// Sums GeoUtils.HaversineMeters distances between consecutive positioned items and takes the
    /// highest altitude, starting from 0, so all-negative altitudes report 0 m. Example: legs of
    /// 800 m and 734 m give '1.53 km', while 950 m stays '950 m'.
    /// </summary>
    private static string BuildMissionSummary(List<LogMissionItem> mission, int recordings)
    {
        if (mission.Count == 0) return "이 로그에는 임무 기록(CMD)이 없습니다.";
        double dist = 0; LogMissionItem? prev = null;
        double maxAlt = 0;
        foreach (var m in mission.Where(m => m.HasPosition))
        {
            if (prev != null) dist += GeoUtils.HaversineMeters(prev.Lat, prev.Lon, m.Lat, m.Lon);
            prev = m;
            if (m.Alt > maxAlt) maxAlt = m.Alt;
        }
        var distText = dist >= 1000
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} km", dist / 1000)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F0} m", dist);
        var text = $"항목 {mission.Count}개 · 총 {distText} · 최고 {maxAlt:F0} m";
        // The note appears only when BuildMission counted more than one distinct recording.
        if (recordings > 1) text += $" · 이 로그에 서로 다른 임무 {recordings}개 (가장 완전한 것을 표시)";
        return text;
    }

    /// <summary>
    /// 로그에서 임무(웨이포인트) 추출 — CMD 메시지.
    /// 한 로그에 임무가 여러 번 기록될 수 있다 (재시작·업로드 때마다 다시 기록).
    /// 순번이 줄거나 같아지면 새 임무의 시작이다.
    /// 가장 완전한 임무(항목이 가장 많은 것)를 고른다 — 마지막 것을 고르면 갱신 때 남은 짧은 찌꺼기가 될 수 있다.
    /// </summary>
    public static List<LogMissionItem> BuildMission(LogData logData, out int recordings)
    {
        // recordings is assigned first, so the early return for a missing CMD group or coordinate
        // field leaves it at 0.
        recordings = 0;
        var cmd = FindGroup(logData, "CMD");
        var latField = FindField(cmd, "Lat");
        var lonField = FindField(cmd, "Lng", "Lon");
        if (cmd == null || latField == null || lonField == null) return new List<LogMissionItem>();

        var numField = FindField(cmd, "CNum");
        var idField = FindField(cmd, "CId");
        var altField = FindField(cmd, "Alt");
        var frameField = FindField(cmd, "Frame");
        var p1Field = FindField(cmd, "Prm1");
        var p2Field = FindField(cmd, "Prm2");
        var p3Field = FindField(cmd, "Prm3");
        var p4Field = FindField(cmd, "Prm4");

        // Only indexes present in both coordinate fields become items; other fields fill missing
        // entries with 0 through ValueAt.
        int n = Math.Min(latField.Values.Count, lonField.Values.Count);
        var missions = new List<List<LogMissionItem>>();
        List<LogMissionItem>? current = null;
        int lastSeq = int.MinValue;
        for (int i = 0; i < n; i++)
        {
            // Without a CNum field the index becomes the sequence, which always rises, so the
            // whole log forms one mission. Example with CNum 0, 1, 2, 0, 1: the second 0 is not
            // above 2, so the items split into [0,1,2] and [0,1].
            int seq = numField != null && i < numField.Values.Count ? (int)numField.Values[i] : i;
            if (current == null || seq <= lastSeq)
            {
                current = new List<LogMissionItem>();
                missions.Add(current);
            }
            lastSeq = seq;
            // Frame defaults to 3 when absent, while the other optional fields default to 0;
            // coordinates are scaled the same way as the flight path.
            current.Add(new LogMissionItem
            {
                Seq = seq,
                CommandId = (ushort)ValueAt(idField, i),
                Frame = frameField != null && i < frameField.Values.Count ? (byte)frameField.Values[i] : (byte)3,
                Lat = ScaleDegrees(ValueAt(latField, i)),
                Lon = ScaleDegrees(ValueAt(lonField, i)),
                Alt = ValueAt(altField, i),
                P1 = ValueAt(p1Field, i),
                P2 = ValueAt(p2Field, i),
                P3 = ValueAt(p3Field, i),
                P4 = ValueAt(p4Field, i),
            });
        }

        // Using >= lets a later mission of equal length replace an earlier one, so ties go to the
        // last; the empty starting list loses to any mission.
        var best = new List<LogMissionItem>();
        foreach (var mission in missions)
            if (mission.Count >= best.Count) best = mission;

        // Counts the chosen mission plus each other recording that has at least one command absent
        // from it. In the example above, [0,1] repeats the first two commands of [0,1,2] exactly,
        // so recordings is 1, not 2.
        recordings = missions.Count == 0
            ? 0
            : 1 + missions.Count(other => other != best && other.Any(m => !best.Any(x => IsSameCommand(x, m))));
        return best;
    }

    /// <summary>
    /// Uses exact equality on coordinates and altitude with no tolerance; parameters and frame are
    /// not compared.
    /// </summary>
    private static bool IsSameCommand(LogMissionItem a, LogMissionItem b) =>
        a.Seq == b.Seq && a.CommandId == b.CommandId && a.Lat == b.Lat && a.Lon == b.Lon && a.Alt == b.Alt;

    /// <summary>
    /// Returns 0 for a missing field or an index past its end, so optional CMD fields can be read
    /// without checks.
    /// </summary>
    internal static double ValueAt(LogFieldData? field, int index)
    {
        if (field == null || index >= field.Values.Count) return 0;
        return field.Values[index];
    }

    /// <summary>로그에서 CMD 명령 번호로 읽은 명령 이름 (이름을 모르면 숫자).</summary>
    internal static string CommandLabel(ushort cmd)
    {
        // Casting an undefined number to the enum gives a name made only of digits, which is
        // detected by parsing and shown as 'CMD n'. Defined names lose a leading NAV_.
        var name = ((MAVLink.MAV_CMD)cmd).ToString();
        if (int.TryParse(name, out _)) return $"CMD {cmd}";
        return name.StartsWith("NAV_", StringComparison.Ordinal) ? name[4..] : name;
    }

    /// <summary>
    /// Maps raw frame numbers to three labels. Every unlisted value, including the default 3 that
    /// BuildMission assigns, reads as Relative.
    /// </summary>
    internal static string FrameLabel(byte frame) => frame switch
    {
        0 or 5 => "Absolute",
        10 or 11 => "Terrain",
        _ => "Relative",
    };

    /// <summary>
    /// Writes the mission as tab-separated text to a stream from the main view model's picker, and
    /// a null stream leaves everything unchanged. All numbers use the invariant culture, so
    /// decimals use a period whatever the locale.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasMission))]
    private async Task SaveMissionToFile()
    {
        var picker = Main?.SaveWaypointFilePickerAsync;
        if (picker == null)
        {
            MissionStatusText = "파일 저장 대화상자를 열 수 없습니다.";
            return;
        }
        try
        {
            var suggested = System.IO.Path.GetFileNameWithoutExtension(FileName) + ".waypoints";
            var stream = await picker(suggested);
            if (stream == null) return; // 사용자가 취소함
            using (stream)
            using (var writer = new System.IO.StreamWriter(stream, System.Text.Encoding.UTF8))
            {
                // The header line comes first. A zero-coordinate home entry follows only when no
                // item is marked home.
                await writer.WriteLineAsync("QGC WPL 110");
                // HOME 항목이 없으면 좌표가 비어 있는 HOME 줄을 먼저 쓴다.
                if (MissionItems.FirstOrDefault(m => m.IsHome) == null)
                {
                    await writer.WriteLineAsync("0\t1\t0\t16\t0.000000\t0.000000\t0.000000\t0.000000\t0.000000\t0.000000\t0.000000\t1");
                }
                foreach (var m in MissionItems)
                {
                    // Columns are sequence, home flag, frame, command, four parameters, latitude,
                    // longitude and altitude, each to six decimals, then a fixed 1.
                    await writer.WriteLineAsync(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "{0}\t{1}\t{2}\t{3}\t{4:F6}\t{5:F6}\t{6:F6}\t{7:F6}\t{8:F6}\t{9:F6}\t{10:F6}\t1",
                            m.Seq, m.IsHome ? 1 : 0, m.Frame, m.CommandId, m.P1, m.P2, m.P3, m.P4, m.Lat, m.Lon, m.Alt));
                }
            }
            MissionStatusText = $"{MissionItems.Count}개 항목을 '{suggested}'로 저장했습니다.";
        }
        catch (Exception ex)
        {
            // Any picker or write failure ends up here as a status message, after the using blocks
            // have disposed the stream.
            MissionStatusText = "저장 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// Replaces the plan screen's waypoints with this mission. It asks first only when the plan
    /// already has waypoints and a confirm callback is set; without the callback it replaces them
    /// without asking.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasMission))]
    private async Task SendMissionToPlan()
    {
        var main = Main;
        if (main == null)
        {
            MissionStatusText = "임무 화면에 연결되어 있지 않습니다.";
            return;
        }
        int existing = main.Plan.Waypoints.Count;
        if (existing > 0 && main.ShowConfirmAsync != null)
        {
            var ok = await main.ShowConfirmAsync(
                "임무 화면으로 보내기",
                $"임무 화면에 있는 Waypoint {existing}개를 이 로그의 임무로 바꿉니다.\n\n계속할까요? (임무 화면에서 Ctrl+Z로 되돌릴 수 있습니다)",
                "바꾸기");
            if (!ok)
            {
                MissionStatusText = "취소했습니다. 임무 화면은 그대로입니다.";
                return;
            }
        }
        // Numeric fields are narrowed to the plan model's types: sequence to ushort, and
        // parameters and altitude to float, while latitude and longitude stay double. Home items
        // get Current set to 1.
        var mission = MissionItems.Select(m => new GcsX.Models.MissionItemData
        {
            Seq = (ushort)m.Seq,
            Command = m.CommandId,
            Frame = m.Frame,
            Param1 = (float)m.P1,
            Param2 = (float)m.P2,
            Param3 = (float)m.P3,
            Param4 = (float)m.P4,
            Lat = m.Lat,
            Lon = m.Lon,
            Alt = (float)m.Alt,
            Current = m.IsHome ? (byte)1 : (byte)0,
        }).ToList();
        // After loading, the view switches to the plan screen and this window is asked to close;
        // closing happens only when RequestCloseWindow is set.
        main.Plan.LoadMissionFromLog(mission, FileName);
        main.SelectPlanViewCommand.Execute(null);
        RequestCloseWindow?.Invoke();
    }

    // ---------------------------------------------------------- 로그 슬라이더 (Phase 3)

    /// <summary>로그 시간→데이터 조회기. null이면 슬라이더 상태를 보여 주지 않는다.</summary>
    public GcsX.Services.LogStateSampler? StateSampler { get; private set; }

    /// <summary>
    /// Builds the sampler once per load, and if creation fails the slider state stays hidden. The
    /// origin is the first flight-path time when a path exists, else the sampler's start time, else
    /// 0.
    /// </summary>
    private void BuildStateSampler(LogData logData)
    {
        StateSampler = GcsX.Services.LogStateSampler.TryCreate(logData);
        _scrubOriginS = FlightPath.Count > 0
            ? FlightPath[0].TimeS
            : (StateSampler?.StartTimeS ?? 0.0);
        // Resets the last-shown message index so no index from an earlier sampler carries over.
        _lastScrubMessageIndex = -2;
        HasScrubState = StateSampler != null;
        if (HasScrubState)
            UpdateScrubState(0);
    }

    /// <summary>
    /// Maps slider seconds to log time, samples the state there, refreshes every readout, then
    /// updates the message list. Negative input is clamped to 0. Example: an origin of 120.5 s and
    /// 30 s on the slider sample log time 150.5 s.
    /// </summary>
    public void UpdateScrubState(double elapsedSeconds)
    {
        var sampler = StateSampler;
        if (sampler == null) return;

        double logTime = _scrubOriginS + Math.Max(0, elapsedSeconds);
        var state = sampler.SampleAt(logTime);

        var span = TimeSpan.FromSeconds(Math.Max(0, elapsedSeconds));
        // Uses total minutes, so the display does not roll over at an hour: 3725 s shows '62:05'.
        ScrubElapsed = $"{(int)span.TotalMinutes:00}:{span.Seconds:00}";
        // The wall clock is shown only with a known start time and offset, and it adds the
        // sample's own time to the start.
        ScrubClock = HasLogTimeOffset && LogStartDateTime != DateTime.MinValue
            ? LogStartDateTime.AddSeconds(state.TimeS).ToString("HH:mm:ss")
            : "—";
        ScrubMode = string.IsNullOrWhiteSpace(state.Mode) ? "—" : state.Mode!;
        // Armed has three states: true, false or unknown, each with its own label and color.
        ScrubArmed = state.Armed == true ? "시동" : state.Armed == false ? "해제" : "—";
        ScrubArmedColor = state.Armed == true ? "#33C481" : state.Armed == false ? "#B8BCC8" : "#6C7280";
        ScrubAltitude = Num(state.AltitudeRelM, "0.0", " m");
        ScrubGroundspeed = Num(state.GroundspeedMs, "0.0", " m/s");
        ScrubAirspeed = Num(state.AirspeedMs, "0.0", " m/s");
        // The custom format forces a sign: 1.2 shows '+1.2 m/s', -0.4 shows '-0.4 m/s', and 0
        // shows '0.0 m/s'.
        ScrubClimb = Num(state.ClimbRateMs, "+0.0;-0.0;0.0", " m/s");
        ScrubAttitudeRoll = Num(state.Roll, "0.0", "°");
        ScrubAttitudePitch = Num(state.Pitch, "0.0", "°");
        ScrubAttitudeYaw = Num(state.Yaw, "0.0", "°");
        ScrubGpsFix = state.GpsFixLabel ?? "—";
        // Satellites with HDOP read like '12 / 0.80'; without HDOP only the count is shown, and
        // without satellites a dash.
        ScrubSats = state.Satellites is { } sats
            ? state.Hdop is { } hdop ? $"{sats} / {hdop:0.00}" : $"{sats}"
            : "—";
        ScrubVoltage = Num(state.VoltageV, "0.00", " V");
        ScrubCurrent = Num(state.CurrentA, "0.0", " A");
        // Vibration shows the highest of the axes present, and a positive clip count adds a
        // warning mark with the count.
        var vibe3 = Max3(state.VibeX, state.VibeY, state.VibeZ);
        ScrubVibe = vibe3 is { } vv
            ? state.ClipCount is > 0 ? $"{vv:0.0} ⚠{state.ClipCount:0}" : $"{vv:0.0}"
            : "—";
        ScrubPosition = state.Latitude != null && state.Longitude != null
            ? $"{state.Latitude:0.00000}, {state.Longitude:0.00000}"
            : "—";
        ScrubRoll = state.Roll ?? 0;
        ScrubPitch = state.Pitch ?? 0;
        ScrubYaw = state.Yaw ?? 0;
        ScrubHudAltitude = state.AltitudeRelM ?? 0;
        // Airspeed falls back to groundspeed, then to 0, for the gauge value; the text readout
        // above shows a dash instead.
        ScrubHudAirspeed = state.AirspeedMs ?? state.GroundspeedMs ?? 0;
        ScrubHudGroundspeed = state.GroundspeedMs ?? 0;
        ScrubHudClimbRate = state.ClimbRateMs ?? 0;
        ScrubRcRoll = state.RcRollPwm ?? 0;
        ScrubRcPitch = state.RcPitchPwm ?? 0;
        ScrubRcThrottle = state.RcThrottlePwm ?? 0;
        ScrubRcYaw = state.RcYawPwm ?? 0;

        UpdateScrubMessages(sampler, logTime);
    }

    /// <summary>
    /// Rebuilds the list only when the sampler's message index changes, so moving the slider within
    /// one message's span does no work. Each rebuild takes up to ScrubMessageLimit messages up to
    /// the given time, with times shown relative to the slider origin; earlier times clamp to
    /// 00:00.
    /// </summary>
    private void UpdateScrubMessages(GcsX.Services.LogStateSampler sampler, double logTime)
    {
        int idx = sampler.MessageIndexAt(logTime);
        if (idx == _lastScrubMessageIndex) return;
        _lastScrubMessageIndex = idx;

        ScrubMessages.Clear();
        foreach (var m in sampler.MessagesUpTo(logTime, ScrubMessageLimit))
        {
            var span = TimeSpan.FromSeconds(Math.Max(0, m.Time - _scrubOriginS));
            ScrubMessages.Add(new LogScrubMessage
            {
                Time = $"{(int)span.TotalMinutes:00}:{span.Seconds:00}",
                Text = m.Text,
                IsError = m.IsError,
            });
        }
    }

    /// <summary>
    /// Formats with the current culture, unlike the mission text, and returns a dash for null.
    /// </summary>
    private static string Num(double? v, string format, string suffix) =>
        v == null ? "—" : v.Value.ToString(format) + suffix;

    /// <summary>
    /// Returns the largest non-null of three values, or null when all are null, so missing axes do
    /// not count as zero.
    /// </summary>
    private static double? Max3(double? a, double? b, double? c)
    {
        double? best = null;
        foreach (var v in new[] { a, b, c })
            if (v != null && (best == null || v.Value > best.Value)) best = v;
        return best;
    }

    /// <summary>
    /// Expands a message group when it is selected; fields and other items leave the tree as it is.
    /// </summary>
    partial void OnSelectedItemChanged(object? value)
    {
        if (value is LogMessageGroupViewModel groupVM)
            groupVM.IsExpanded = true;
    }

    /// <summary>
    /// Only a true value turns the other panel off, so setting the other to false does not loop
    /// back.
    /// </summary>
    partial void OnShowDiagnosticsChanged(bool value)
    {
        if (value) ShowMission = false;
    }

    /// <summary>
    /// Clears every checked field, then for each profile entry checks the named field in every
    /// group named exactly like the prefix or with an instance suffix, and expands those groups.
    /// Names match case-sensitively here, unlike FindGroup, so 'ATT.Roll' checks Roll in ATT and
    /// ATT[1] but not in att.
    /// </summary>
    partial void OnSelectedGraphProfileChanged(GraphProfile? value)
    {
        // Clear all checked fields first
        foreach (var group in MessageGroups)
        {
            foreach (var fld in group.Fields)
            {
                if (fld.IsChecked)
                    fld.IsChecked = false;
            }
        }

        // A null profile just leaves everything unchecked; the preset with an empty field list has
        // the same effect.
        if (value == null) return;

        foreach (var fullFieldName in value.Fields)
        {
            int dotIdx = fullFieldName.IndexOf('.');
            // Entries with no dot, or with a dot at the start, are skipped; only the first dot
            // splits the group from the field.
            if (dotIdx <= 0) continue;
            string groupName = fullFieldName.Substring(0, dotIdx);
            string fieldName = fullFieldName.Substring(dotIdx + 1);

            // Find matching group (allowing partial names or multiple instances like CURR, CURR[0], CURR[1])
            var matchingGroups = MessageGroups.Where(g => g.Name == groupName || g.Name.StartsWith(groupName + "[")).ToList();
            foreach (var group in matchingGroups)
            {
                // Find matching field
                var fieldVM = group.Fields.FirstOrDefault(f => f.Name == fieldName);
                if (fieldVM != null)
                {
                    fieldVM.IsChecked = true;
                    group.IsExpanded = true;
                }
            }
        }
    }

    partial void OnShowMissionChanged(bool value)
    {
        if (value) ShowDiagnostics = false;
    }

    /// <summary>
    /// Cancels the token shared by parsing and the posted UI action, then disposes it; loading
    /// started in the constructor, and only this cancels it.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>Extracted parameters from PARM rows of the log.</summary>
    private readonly Dictionary<string, string> _extractedParameters = new();

    /// <summary>True when this log has extracted parameters ready to view.</summary>
    public bool HasParameters => _extractedParameters.Count > 0;

    /// <summary>Callback that shows the parameter viewer window, passing extracted parameters.</summary>
    public Func<Dictionary<string, string>, Task>? RequestViewParametersAsync { get; set; }

    /// <summary>
    /// Enabled only after PARM rows were read. It does nothing without the callback and passes the
    /// live dictionary to it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasParameters))]
    private async Task ViewParameters()
    {
        if (RequestViewParametersAsync != null)
        {
            await RequestViewParametersAsync(_extractedParameters);
        }
    }

    [RelayCommand]
    private void CloseDiagnostics() => ShowDiagnostics = false;
}
