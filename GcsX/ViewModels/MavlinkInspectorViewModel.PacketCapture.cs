using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using MAVLink;

namespace GcsX.ViewModels;

/// <summary>
/// QGroundControl-style MAVLink inspector: one row per (msgid, sysid, compid),
/// updated from the live MAVLink stream at a throttled cadence. The receive
/// thread only appends minimal per-packet bookkeeping to a locked pending
/// list; a 250 ms UI timer drains the list and mutates the observable
/// collections on the UI thread only.
/// </summary>
public partial class MavlinkInspectorViewModel : ObservableObject, IDisposable
{
    private readonly MavLinkService _mavLinkService;
    private DispatcherTimer? _refreshTimer;
    private bool _disposed;

    private readonly object _pendingLock = new();
    private readonly Dictionary<(uint MsgId, byte SysId, byte CompId), MavlinkMessageRowViewModel> _rows = new();
    /// <summary>
    /// Each tuple is one arrival, so a busy message type can occupy many entries between flushes;
    /// only the last entry per key sets PayloadLength and LatestData.
    /// </summary>
    private List<(uint MsgId, byte SysId, byte CompId, string Name, int PayloadLength, object? Data, DateTime ArriveUtc)> _pending = new();

    public ObservableCollection<MavlinkMessageRowViewModel> Messages { get; } = new();
    public ObservableCollection<MavlinkFieldViewModel> SelectedFields { get; } = new();

    [ObservableProperty] private MavlinkMessageRowViewModel? _selectedMessage;
    [ObservableProperty] private string _summaryText = "0 message types";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    private bool _isPaused;

    public string PauseButtonText => IsPaused ? "▶ Resume" : "⏸ Pause";

    public MavlinkInspectorViewModel(MavLinkService mavLinkService)
    {
        _mavLinkService = mavLinkService;
        _mavLinkService.PacketReceived += OnPacketReceived;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refreshTimer.Tick += (_, _) => Flush();
        _refreshTimer.Start();
    }

    /// <summary>RX-thread hot path: never touches Avalonia objects or collections.</summary>
    private void OnPacketReceived(MAVLinkMessage packet)
    {
        // Paused packets are dropped, not queued, so nothing piles up while paused and resuming
        // shows only new traffic.
        if (IsPaused || _disposed) return;

        // msgtypename can throw for unknown ids: resolve it here,
        // once per packet, never in the UI flush.
        object? data = null;
        string name;
        int length;
        try
        {
            name = packet.msgtypename;
            length = packet.payloadlength;
            data = packet.data; // reflection happens on UI thread only if selected
        }
        catch
        {
            name = $"MSG_{packet.msgid}";
            length = 0;
        }

        lock (_pendingLock)
        {
            // At the 20,000 cap whole packets are discarded, so rates are undercounted until the
            // UI catches up and drains the list.
            if (_pending.Count >= 20_000) return; // never grow unbounded if the UI stalls
            _pending.Add((packet.msgid, packet.sysid, packet.compid, name, length, data, DateTime.UtcNow));
        }
    }

    /// <summary>UI thread only: drain the pending list and reconcile rows.</summary>
    private void Flush()
    {
        List<(uint MsgId, byte SysId, byte CompId, string Name, int PayloadLength, object? Data, DateTime ArriveUtc)> batch;
        lock (_pendingLock)
        {
            // With nothing pending the rates are still refreshed, so a stream that goes silent
            // decays toward zero instead of freezing at its last value.
            if (_pending.Count == 0)
            {
                RefreshRates();
                return;
            }
            // The list is swapped instead of copied, so the lock is held only for the swap and the
            // receive thread can keep appending while the batch is processed.
            batch = _pending;
            _pending = new List<(uint, byte, byte, string, int, object?, DateTime)>();
        }

        var added = false;
        // Entries are applied in arrival order, so each row ends up with the newest payload of the
        // batch.
        foreach (var (msgId, sysId, compId, name, payloadLength, data, arriveUtc) in batch)
        {
            var key = (msgId, sysId, compId);
            if (!_rows.TryGetValue(key, out var row))
            {
                row = new MavlinkMessageRowViewModel(msgId, sysId, compId, name);
                _rows[key] = row;
                Messages.Add(row);
                added = true;
            }
            row.RecordArrival(arriveUtc);
            row.PayloadLength = payloadLength;
            row.LatestData = data;
        }

        // Sorting runs only when a row was added; otherwise the order is unchanged and the Move
        // loop would be wasted work.
        if (added)
        {
            // Keep rows sorted by msg name (QGC default).
            var sorted = Messages.OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                // Move keeps existing row objects and the selection, where a Clear and re-add
                // would reset the list view.
                var cur = Messages.IndexOf(sorted[i]);
                if (cur != i) Messages.Move(cur, i);
            }
            SummaryText = $"{Messages.Count} message types";
        }

        RefreshRates();

        // Refresh the field list for the currently-selected row only.
        UpdateSelectedFields();
    }

    private void RefreshRates()
    {
        var now = DateTime.UtcNow;
        foreach (var m in Messages) m.RefreshRate(now);
    }

    private void UpdateSelectedFields()
    {
        var data = SelectedMessage?.LatestData;
        if (data == null)
        {
            if (SelectedFields.Count > 0) SelectedFields.Clear();
            return;
        }

        // The field array is cached per payload type, so reflection is done once per type rather
        // than every 250 ms.
        var fields = s_fieldCache.GetOrAdd(data.GetType(),
            t => t.GetFields(BindingFlags.Public | BindingFlags.Instance));

        // Reuse existing field VMs where possible to avoid needless collection
        // churn every 250 ms, just update the formatted value string.
        for (var i = 0; i < fields.Length; i++)
        {
            var f = fields[i];
            var val = FormatValue(f.GetValue(data));
            if (i < SelectedFields.Count)
            {
                // Same name at the same index means the same struct layout, so only the value text
                // is updated.
                if (SelectedFields[i].Name == f.Name) { SelectedFields[i].Value = val; continue; }
                // order mismatch (different struct type selected): rebuild tail
                while (SelectedFields.Count > i) SelectedFields.RemoveAt(SelectedFields.Count - 1);
            }
            SelectedFields.Add(new MavlinkFieldViewModel(f.Name, val));
        }
        while (SelectedFields.Count > fields.Length) SelectedFields.RemoveAt(SelectedFields.Count - 1);
    }

    private static string FormatValue(object? v)
    {
        switch (v)
        {
            case null: return "—";
            case float f: return f.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            case double d: return d.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            // byte[] fields are shown as hex.
            case byte[] bytes: return BitConverter.ToString(bytes, 0, Math.Min(bytes.Length, 32)).Replace('-', ' ');
            case Array arr:
                var sample = arr.Cast<object?>().Take(16).Select(FormatValue);
                // At most 16 elements are formatted; nested values recurse through FormatValue,
                // and a longer array ends with ", …]".
                return "[" + string.Join(", ", sample) + (arr.Length > 16 ? ", …]" : "]");
            default: return v.ToString() ?? "—";
        }
    }

    [RelayCommand]
    private void TogglePause() => IsPaused = !IsPaused;

    [RelayCommand]
    private void Clear()
    {
        // Pending entries are dropped as well, otherwise the next flush would recreate the rows
        // just cleared.
        lock (_pendingLock) _pending.Clear();
        _rows.Clear();
        Messages.Clear();
        SelectedFields.Clear();
        SummaryText = "0 message types";
    }

    partial void OnSelectedMessageChanged(MavlinkMessageRowViewModel? value)
    {
        // Force an immediate field refresh rather than waiting up to 250 ms.
        SelectedFields.Clear();
        UpdateSelectedFields();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mavLinkService.PacketReceived -= OnPacketReceived;
        _refreshTimer?.Stop();
        _refreshTimer = null;
        // Emptying the pending list releases payload references; OnPacketReceived also checks
        // _disposed for a packet already in flight.
        lock (_pendingLock) _pending.Clear();
    }

    private static readonly ConcurrentDictionary<Type, FieldInfo[]> s_fieldCache = new();
}
