using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.Models;

/// <summary>추천 파라미터 값과 현재 값 차이 하나 (예: COMPASS_ORIENT 0 → 4).</summary>
public sealed record ParameterSuggestionFix(
    string Parameter,
    float CurrentValue,
    float RecommendedValue,
    string RecommendedLabel);

/// <summary>파라미터 튜닝 추천 하나와 그에 딸린 수정 목록.</summary>
public sealed record ParameterSuggestion(
    string Id,
    string Title,
    string Explanation,
    IReadOnlyList<ParameterSuggestionFix> Fixes)
{
    /// <summary>Fixes를 한 줄로 표시하기 위한 문자열.</summary>
    public string ChangesText =>
        string.Join("  ·  ",
            System.Linq.Enumerable.Select(Fixes, f => $"{f.Parameter}: {f.CurrentValue:G9} → {f.RecommendedValue:G9} ({f.RecommendedLabel})"));
}

/// <summary>컴퍼스(나침반) 한 개의 캘리브레이션 진행 상태.</summary>
public partial class CompassSetupItem : ObservableObject
{
    private readonly GcsX.ViewModels.MainViewModel _vm;
    public int Index { get; }
    public string Name => $"Compass #{Index}";
    /// <summary>
    /// Index 1 and 2 map to their own names; any other Index, including 0 or values above 3, falls
    /// through to the third compass's parameters.
    /// </summary>
    public string UseParam => Index switch { 1 => "COMPASS_USE", 2 => "COMPASS_USE2", _ => "COMPASS_USE3" };
    public string ExternalParam => Index switch { 1 => "COMPASS_EXTERNAL", 2 => "COMPASS_EXTERN2", _ => "COMPASS_EXTERN3" };
    public string OrientParam => Index switch { 1 => "COMPASS_ORIENT", 2 => "COMPASS_ORIENT2", _ => "COMPASS_ORIENT3" };
    public string DevIdParam => Index switch { 1 => "COMPASS_DEV_ID", 2 => "COMPASS_DEV_ID2", _ => "COMPASS_DEV_ID3" };

    [ObservableProperty] private int _percent;
    [ObservableProperty] private string _statusText = "대기 중…";
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private bool _isCalibrating;
    [ObservableProperty] private byte[]? _completionMask;

    private int _activityCount = 0;
    private static readonly string[] SpinChars = ["▖", "▘", "▝", "▗"];

    public System.Collections.ObjectModel.ObservableCollection<CompassPoint> Points { get; } = new();

    // 자기장 샘플을 모아 구면에 정규화된 표시용 점으로 바꾼다.
    private readonly CompassMagPlot _magPlot = new();

    public CompassSetupItem(GcsX.ViewModels.MainViewModel vm, int index)
    {
        _vm = vm;
        Index = index;
    }

    public bool IsDetected
    {
        get
        {
            // [안전 확인] DEV_ID가 0이 아니어야만 사용 가능한 물리 센서 연결로 간주
            if (_vm.Parameters.TryGetValue(DevIdParam, out var devId))
            {
                // A received DEV_ID decides alone: a value of 0 means not detected even if offset
                // or use parameters exist.
                return devId != 0;
            }
            // DEV_ID가 아직 수신되지 않았다면, 캘리브레이션 파라미터(OFS_X 등) 존재 여부로 확인
            string key = Index == 1 ? "COMPASS_OFS_X" : (Index == 2 ? "COMPASS_OFS2_X" : "COMPASS_OFS3_X");
            if (_vm.Parameters.ContainsKey(key) || _vm.Parameters.ContainsKey(UseParam))
            {
                return true;
            }
            return false;
        }
    }

    public bool IsDetectedAndNotCalibrating => IsDetected && !IsCalibrating;

    public bool Use
    {
        // Before COMPASS_USE parameters arrive, only the first compass defaults to in use.
        get => _vm.Parameters.TryGetValue(UseParam, out float v) ? v != 0 : Index == 1;
        // While disconnected the setter does nothing and raises no change, so a bound control
        // keeps showing the stored parameter value.
        set { if (_vm.IsConnected) { _vm.SetParameterDirect(UseParam, value? 1 : 0); OnPropertyChanged(); } }
    }

    public bool External
    {
        get => _vm.Parameters.TryGetValue(ExternalParam, out float v) && v != 0;
        set { if (_vm.IsConnected) { _vm.SetParameterDirect(ExternalParam, value? 1 : 0); OnPropertyChanged(); } }
    }

    public int Orient
    {
        get => _vm.Parameters.TryGetValue(OrientParam, out float v) ? (int)v : 0;
        set { if (_vm.IsConnected) { _vm.SetParameterDirect(OrientParam, value); OnPropertyChanged(); } }
    }

    /// <summary>
    /// Call after parameters change, since these properties read the parameter table directly and
    /// raise nothing on their own.
    /// </summary>
    public void NotifyPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsDetected));
        OnPropertyChanged(nameof(IsDetectedAndNotCalibrating));
        OnPropertyChanged(nameof(Use));
        OnPropertyChanged(nameof(External));
        OnPropertyChanged(nameof(Orient));
    }

    partial void OnIsCalibratingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDetectedAndNotCalibrating));
    }

    public void ResetProgress()
    {
        Percent = 0;
        StatusText = "대기 중…";
        IsComplete = false;
        IsSuccess = false;
        IsCalibrating = false;
        CompletionMask = null;
        Points.Clear();
        _magPlot.Reset();

        // Clearing this lets raw magnetometer samples draw points again on the next calibration
        // run.
        _directionSeen = false;
    }

    /// <summary>완료 마스크에서 켜진 비트 수</summary>
    private static int CountSetBits(byte[]? mask)
    {
        if (mask == null) return 0;
        int count = 0;
        for (int i = 0; i < mask.Length; i++)
        {
            byte b = mask[i];
            // Counts bits by shifting each byte to zero; a null mask counts as 0.
            while (b > 0)
            {
                if ((b & 1) == 1) count++;
                b >>= 1;
            }
        }
        return count;
    }

    // 진행 메시지에 방향 벡터가 한 번이라도 들어왔는지 — 들어왔다면 AddMagSample 샘플은 무시한다.
    private bool _directionSeen;

    public void UpdateProgress(byte completionPct, byte[]? completionMask, float dx, float dy, float dz)
    {
        // Once complete, late progress messages cannot overwrite the final status or points.
        if (IsComplete) return;

        IsCalibrating = true;
        CompletionMask = completionMask;

        // [품질] 포인트 밀도로 진행률 산출 (80개 앵글 기준, 최대 100%)
        int setBits = CountSetBits(completionMask);
        // Integer math against 80 angles: 40 set bits gives 50%, and 80 or more is capped at 100%.
        int maskPct = Math.Min(100, (setBits * 100) / 80);

        // 펌웨어 진행률이 낮게 와도 실제 산포율(maskPct)이
        // 높으면 진행률이 멈추지 않도록, 두 값 중 큰 쪽을 채택한다.
        int pct = Math.Max(completionPct, maskPct);
        Percent = pct;

        // The counter cycles 0..3, so the spinner starts at the second glyph after a reset.
        _activityCount = (_activityCount + 1) % 4;
        string spin = SpinChars[_activityCount];

        // 방향 벡터(dx,dy,dz)가 들어왔을 때만 점을 그린다.
        bool hasDir = dx != 0 || dy != 0 || dz != 0;

        if (hasDir)
        {
            _directionSeen = true;
            _lastX = dx;
            _lastY = dy;
            _lastZ = dz;
            // Direction points are capped at 600; later vectors still update the status text but
            // add no point.
            if (Points.Count < 600)
            {
                Points.Add(new CompassPoint { X = dx, Y = dy, Z = dz });
            }
        }

        StatusText = $"{spin} 회전 측정 중 (X:{_lastX:F1}, Y:{_lastY:F1}, Z:{_lastZ:F1}) · 진행률 {pct}%";
    }

    public void AddMagSample(float x, float y, float z)
    {
        // Raw samples are plotted only while calibrating and only if no progress message has
        // carried a direction vector.
        if (!IsCalibrating || IsComplete || _directionSeen) return;
        if (!_magPlot.Add(x, y, z)) return;
        // Every accepted sample re-normalizes all points, because a new extreme shifts the center
        // and scale for the whole set.
        _magPlot.Sync(Points);
        if (_magPlot.Last is { } last)
        {
            _lastX = last.X;
            _lastY = last.Y;
            _lastZ = last.Z;
        }
    }

    /// <summary>
    /// Remember the last point shown so that status text built from a progress without a direction
    /// keeps the previous coordinates.
    /// </summary>
    private double _lastX, _lastY, _lastZ;
}

/// <summary>
/// 나침반 캘리브레이션 3D 표시용 자기장 샘플 버퍼.
/// 범위는 받은 샘플에서 구하고, 점은 구면에 정규화해 내보낸다.
/// </summary>
public sealed class CompassMagPlot
{
    private readonly List<(float x, float y, float z)> _raw = new();
    public int Count => _raw.Count;
    public CompassPoint? Last { get; private set; }

    // 수신 스케일 상수는 없다 — 모든 범위는 받은 샘플에서 직접 구한다.
    private float _minX, _minY, _minZ, _maxX, _maxY, _maxZ;
    // MaxPoints에 도달하면 점을 하나 건너 하나씩 버리고 샘플 간격을 두 배로 넓힌다.
    private int _stride = 1;
    private int _skip;
    private (float x, float y, float z)? _prev;

    /// <summary>저장할 최대 포인트 수</summary>
    public const int MaxPoints = 1500;

    public void Reset()
    {
        _raw.Clear();
        _stride = 1;
        _skip = 0;
        _prev = null;
        Last = null;
    }

    public bool Add(float x, float y, float z)
    {
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) return false;

        // An exact repeat of the previous sample is dropped before it can affect bounds or stride.
        if (_prev is { } p && p.x == x && p.y == y && p.z == z) return false;
        _prev = (x, y, z);

        // 데이터 범위는 펌웨어 스케일 상수가 아니라 관측에서 구한다
        if (_raw.Count == 0) _minX = _maxX = x;
        else { if (x < _minX) _minX = x; if (x > _maxX) _maxX = x; }
        if (_raw.Count == 0) _minY = _maxY = y;
        else { if (y < _minY) _minY = y; if (y > _maxY) _maxY = y; }
        if (_raw.Count == 0) _minZ = _maxZ = z;
        else { if (z < _minZ) _minZ = z; if (z > _maxZ) _maxZ = z; }

        // With stride 4, only every fourth sample is stored, but all of them still widen the
        // bounds.
        if (++_skip < _stride) return false;
        _skip = 0;

        _raw.Add((x, y, z));
        // At 1500 points the buffer keeps the even indices (750 points) and the stride doubles,
        // spreading the stored points over a longer time.
        if (_raw.Count >= MaxPoints)
        {
            int w = 0;
            for (int r = 0; r < _raw.Count; r += 2) _raw[w++] = _raw[r];
            _raw.RemoveRange(w, _raw.Count - w);
            _stride *= 2;
        }
        return true;
    }

    /// <summary>
    /// 중심(각 축 min/max의 가운데)을 빼고 가장 긴 축의 반폭으로 나눠 정규화 —
    /// 장축이 ±1이 된다.
    /// </summary>
    public static (double x, double y, double z) Normalize(
        float x, float y, float z,
        float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        // The scale is half the longest span, e.g. X in [-200,600] gives scale 400, and x=600 maps
        // to +1; shorter axes stay within ±1.
        double scale = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)) / 2;
        // A single sample or identical samples give zero span; everything maps to the origin
        // instead of dividing by zero.
        if (scale <= 0) return (0, 0, 0);
        return ((x - (minX + maxX) / 2) / scale,
                (y - (minY + maxY) / 2) / scale,
                (z - (minZ + maxZ) / 2) / scale);
    }

    /// <summary>누적된 샘플을 정규화해 컴퍼스 뷰 포인트로 옮긴다.</summary>
    public void Sync(IList<CompassPoint> points)
    {
        for (int i = 0, n = _raw.Count; i < n; i++)
        {
            var (x, y, z) = _raw[i];
            var (nx, ny, nz) = Normalize(x, y, z, _minX, _minY, _minZ, _maxX, _maxY, _maxZ);
            if (i < points.Count)
            {
                // 기존 CompassPoint 인스턴스를 재사용 → UI 바인딩이 깜빡이지 않게
                var pt = points[i];
                pt.X = nx;
                pt.Y = ny;
                pt.Z = nz;
            }
            else
            {
                points.Add(new CompassPoint { X = nx, Y = ny, Z = nz });
            }
        }
        while (points.Count > _raw.Count) points.RemoveAt(points.Count - 1);
        // Last is the normalized point for the newest sample, not the raw reading.
        Last = _raw.Count > 0 ? points[^1] : null;
    }
}

/// <summary>
/// 나침반 캘리브레이션 완료 추적기.
/// 진행 또는 결과를 보고한 컴퍼스를 참여자로 모으고, 참여자가 모두 자동저장을 보고하면 완료로 본다.
/// </summary>
public sealed class MagCalCompletionTracker
{
    /// <summary>참여한 컴퍼스 ID(0부터) — 오름차순</summary>
    public IReadOnlyCollection<byte> Participants => _participants;

    public void Reset()
    {
        _participants.Clear();
        _autosaved.Clear();
    }

    /// <summary>MAG_CAL_PROGRESS로 컴퍼스가 참여하고 있음을 확인</summary>
    public void OnProgress(byte compassId) => _participants.Add(compassId);

    /// <summary>MAG_CAL_REPORT 수신: autosaved는 개별 자동저장 여부, success는 품질 합격 여부</summary>
    public void OnReport(byte compassId, bool success, bool autosaved)
    {
        _participants.Add(compassId);
        // Only autosaved reports are recorded; a failed report without autosave leaves the compass
        // pending, so IsComplete stays false.
        if (autosaved) _autosaved[compassId] = success;
    }

    /// <summary>참여자가 모두 자동저장을 보고했는지</summary>
    public bool IsComplete
    {
        get
        {
            // No participants means nothing ran, so this is not treated as complete.
            if (_participants.Count == 0) return false;
            foreach (var id in _participants)
                if (!_autosaved.ContainsKey(id)) return false;
            return true;
        }
    }

    /// <summary>자동저장을 보고한 컴퍼스 ID(오름차순)</summary>
    public List<byte> SavedIds()
    {
        var list = new List<byte>();
        foreach (var id in _participants)
            if (_autosaved.TryGetValue(id, out var ok) && ok) list.Add(id);
        return list;
    }

    /// <summary>아직 자동저장을 보고하지 않은 참여 컴퍼스 ID(오름차순)</summary>
    public List<byte> UnsavedIds()
    {
        var list = new List<byte>();
        foreach (var id in _participants)
            if (!_autosaved.TryGetValue(id, out var ok) || !ok) list.Add(id);
        return list;
    }

    /// <summary>컴퍼스 ID → 이름 (ID 0 = Compass #1)</summary>
    public static string NameOf(byte compassId) => $"Compass #{compassId + 1}";

    private readonly SortedSet<byte> _participants = new();
    private readonly Dictionary<byte, bool> _autosaved = new();
}

public class MotorInfo
{
    public int Number { get; set; }
    public int TestOrder { get; set; }
    public string Rotation { get; set; } = "?";
    public float Roll { get; set; }
    public float Pitch { get; set; }
}

public class MissionItemData
{
    public ushort Seq;
    public ushort Command;
    public byte Frame;
    public float Param1;
    public float Param2;
    public float Param3;
    public float Param4;
    public double Lat;
    public double Lon;
    public float Alt;
    public byte Current;
    /// <summary>
    /// Defaults to 1 so a new mission item continues automatically unless cleared.
    /// </summary>
    public byte Autocontinue = 1;
}

public class PortDescriptor
{
    public string? Description { get; init; }
    public bool IsBluetooth { get; init; }
    public bool IsArduPilot { get; init; }
}
