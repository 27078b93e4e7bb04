/*
 * Keeps per-message statistics for a MAVLink inspector, one row per message id, system id and
 * component id. RecordArrival counts each message and queues its timestamp. RefreshRate drops
 * timestamps older than one second and publishes the remaining count as Hz, so Hz only changes
 * when RefreshRate runs. MavlinkFieldViewModel pairs a field name with an observable display
 * value.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public partial class MavlinkMessageRowViewModel : ObservableObject
{
    public uint   MsgId     { get; }
    public byte   SysId     { get; }
    public byte   CompId    { get; }
    public string Name      { get; }
    public string Source    => $"{SysId}:{CompId}";

    [ObservableProperty] private long   _count;
    [ObservableProperty] private double _hz;
    [ObservableProperty] private int    _payloadLength;   // bytes

    /// <summary>Copy of the last received message.</summary>
    public object? LatestData { get; set; }

    /// <summary>
    /// Arrival times, oldest first, trimmed to a trailing one-second window.
    /// </summary>
    private readonly Queue<DateTime> _arrivals = new();

    public MavlinkMessageRowViewModel(uint msgId, byte sysId, byte compId, string name)
    {
        MsgId  = msgId;
        SysId  = sysId;
        CompId = compId;
        Name   = name;
    }

    public void RecordArrival(DateTime now)
    {
        Count++;
        _arrivals.Enqueue(now);
        // Trimming stops at the first timestamp inside the window, which assumes now never goes
        // backwards.
        while (_arrivals.Count > 0 && (now - _arrivals.Peek()).TotalSeconds > 1.0)
            _arrivals.Dequeue();
    }

    /// <summary>Call periodically so stale rows decay to 0 Hz.</summary>
    public void RefreshRate(DateTime now)
    {
        while (_arrivals.Count > 0 && (now - _arrivals.Peek()).TotalSeconds > 1.0)
            _arrivals.Dequeue();
        // Hz is a whole count, so arrivals at 0.2, 0.5 and 0.9 seconds checked at 1.6 drop 0.2 and
        // 0.5, giving 1.
        Hz = _arrivals.Count;
    }
}

public partial class MavlinkFieldViewModel : ObservableObject
{
    public string Name  { get; }
    [ObservableProperty] private string _value = "";
    public MavlinkFieldViewModel(string name, string value)
    {
        Name  = name;
        Value = value;
    }
}
