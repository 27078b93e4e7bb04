using System;
using System.Collections.Generic;
using GcsX.Utils;

namespace GcsX.Services;

/// <summary>
/// Sample-and-hold lookup over a log field's timestamps — returns the last recorded value at or before a
/// query time, falling back to <c>fallback</c> (or <c>null</c> before the first sample).
/// </summary>
public sealed class LogSeries
{
    private readonly List<double> _t, _v;
    public LogSeries(LogFieldData field) { _t = field.Timestamps; _v = field.Values; }
    /// <summary>
    /// Timestamps and values may differ in length; only the shared prefix is addressed.
    /// </summary>
    public int Count => Math.Min(_t.Count, _v.Count);
    public double TimeAt(int i) => _t[i];
    public double ValueAt(int i) => _v[i];
    public double FirstTime => Count > 0 ? _t[0] : double.NaN;
    public double LastTime => Count > 0 ? _t[Count - 1] : double.NaN;

    public int IndexAt(double t)
    {
        // Binary search assumes timestamps are ascending. It returns the last index at or before
        // t, or -1 before the first sample.
        int lo = 0, hi = Count - 1, ans = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            // Ties go right, so equal timestamps resolve to the last of them.
            if (_t[mid] <= t) { ans = mid; lo = mid + 1; } else hi = mid - 1;
        }
        return ans;
    }

    public double At(double t, double fallback = 0)
    {
        int i = IndexAt(t);
        // With an empty series every query returns fallback.
        return i >= 0 ? _v[i] : fallback;
    }

    public double? AtOrNull(double t)
    {
        int i = IndexAt(t);
        return i >= 0 ? _v[i] : null;
    }

    public double[] TimeAxis()
    {
        int n = Count; var a = new double[n];
        for (int i = 0; i < n; i++) a[i] = _t[i];
        return a;
    }
}
