namespace GcsX.Services;

/// <summary>
/// A set of half-open <c>[start, end)</c> byte ranges covering a <c>@PARAM/param.pck</c> transfer,
/// with overlaps and adjacency coalesced so the same bytes are never counted twice.
/// </summary>
public sealed class FtpByteRanges
{
    /// <summary>
    /// Key is a range start, value its exclusive end; kept sorted by start so index 0 is the lowest
    /// range.
    /// </summary>
    readonly SortedList<uint, uint> _ranges = new();

    /// <summary>Number of disjoint ranges currently stored.</summary>
    public int RangeCount => _ranges.Count;

    /// <summary>Remove every stored range; leaves the set empty and ready for a new file.</summary>
    public void Clear()
    {
        _ranges.Clear();
    }

    /// <summary>
    /// An independent copy of the current state.
    /// </summary>
    public FtpByteRanges Snapshot()
    {
        var copy = new FtpByteRanges();
        foreach (var (start, end) in _ranges)
            copy._ranges[start] = end;
        return copy;
    }

    /// <summary>
    /// Record <c>[offset, offset + length)</c>, coalescing with any stored range it overlaps or
    /// touches exactly at a boundary. Returns the number of bytes of the given range that were NOT
    /// already present, i.e. the &quot;new&quot; byte count to add to a running total. Returns 0 for
    /// <c>length == 0</c> or an offset arithmetic overflow (<c>offset + length &gt; uint.MaxValue</c>).
    /// </summary>
    public uint Add(uint offset, uint length)
    {
        if (length == 0) return 0u;
        ulong end64 = (ulong)offset + length;
        if (end64 > uint.MaxValue) return 0u;
        uint end = (uint)end64;

        // Measured before merging, because coalescing erases the boundaries needed to tell old
        // bytes from new.
        uint alreadyCovered = CoveredBytesIn(offset, end);

        // Coalesce, scanning backward: every stored range that overlaps OR touches our (growing)
        // current range -- `r.Start <= end && r.End >= offset` -- gets merged in and removed.
        for (int i = _ranges.Count - 1; i >= 0; i--)
        {
            uint rStart = _ranges.Keys[i];
            uint rEnd = _ranges.Values[i];
            // Uses <= and >= so ranges that only touch merge too: [0,10) plus [10,20) becomes one
            // [0,20).
            if (rStart <= end && rEnd >= offset)
            {
                // Widening offset and end while scanning lets one insert bridge several stored
                // ranges at once.
                if (rStart < offset) offset = rStart;
                if (rEnd > end) end = rEnd;
                _ranges.RemoveAt(i);
            }
        }
        // Written only after every merged range is removed, so the stored ranges stay disjoint.
        _ranges[offset] = end;

        // Example: with [0,10) stored, Add(5, 10) covers 5 bytes already and returns 10 - 5 = 5.
        return length - alreadyCovered;
    }

    /// <summary>How many bytes of <c>[offset, end)</c> are already inside some stored range.</summary>
    uint CoveredBytesIn(uint offset, uint end)
    {
        uint covered = 0u;
        foreach (var (rStart, rEnd) in _ranges)
        {
            uint lo = System.Math.Max(rStart, offset);
            uint hi = System.Math.Min(rEnd, end);
            // Stored ranges are disjoint, so per-range overlaps sum without double counting.
            if (hi > lo) covered += hi - lo;
        }
        return covered;
    }

    /// <summary>Total bytes covered across all ranges (ranges are disjoint by construction).</summary>
    public uint TotalBytes
    {
        get
        {
            uint total = 0u;
            // Cannot overflow: disjoint ranges inside [0, uint.MaxValue] total at most
            // uint.MaxValue.
            foreach (var (start, end) in _ranges)
                total += end - start;
            return total;
        }
    }

    /// <summary>End of the leading range if it starts at offset 0 (0 if empty or it starts later).</summary>
    public uint ContiguousLength =>
        _ranges.Count > 0 && _ranges.Keys[0] == 0u ? _ranges.Values[0] : 0u;

    /// <summary>End of the last range (the top of the highest-offset range), or 0 if empty.</summary>
    public uint HighWaterMark =>
        _ranges.Count > 0 ? _ranges.Values[_ranges.Count - 1] : 0u;

    /// <summary>
    /// Whether <c>[offset, offset + length)</c> is fully inside a single range, no matter in which
    /// order the bytes were received.
    /// </summary>
    public bool Covers(uint offset, uint length)
    {
        if (length == 0) return true;
        ulong end64 = (ulong)offset + length;
        // An interval reaching past uint.MaxValue can never be stored, so it is never covered.
        if (end64 > uint.MaxValue) return false;
        uint end = (uint)end64;
        foreach (var (rStart, rEnd) in _ranges)
        {
            if (rStart <= offset && rEnd >= end) return true;
            if (rStart > offset) break;        // sorted: nothing later can cover the start
        }
        return false;
    }

    /// <summary>
    /// The lowest offset in <c>[from, limit)</c> that is NOT covered, or <c>uint.MaxValue</c> if
    /// every byte of that interval is present. Covered data is skipped, so a transfer resumes where
    /// it left off instead of refetching whatever happens to follow the hole.
    /// </summary>
    public uint FirstGapFrom(uint from, uint limit)
    {
        uint pos = from;
        while (pos < limit)
        {
            bool advanced = false;
            // Jumps to the end of the covering range; since stored ranges never touch, the new
            // position is uncovered or past limit.
            foreach (var (rStart, rEnd) in _ranges)
            {
                if (rStart <= pos && rEnd > pos)
                {
                    pos = rEnd;
                    advanced = true;
                    break;
                }
            }
            if (!advanced) return pos;
        }
        return uint.MaxValue;
    }

    /// <summary>The uncovered <c>[start, end)</c> holes inside <c>[0, limit)</c>, in order.</summary>
    public IEnumerable<(uint Start, uint End)> Gaps(uint limit)
    {
        const uint None = uint.MaxValue;
        for (uint pos = 0; pos < limit;)
        {
            uint gap = FirstGapFrom(pos, limit);
            if (gap == None) yield break;
            // A gap ends at the next range start or at limit, whichever is lower.
            uint end = limit;
            foreach (var (rStart, _) in _ranges)
            {
                if (rStart > gap) { end = System.Math.Min(end, rStart); break; }
            }
            yield return (gap, end);
            pos = end;
        }
    }

    /// <summary>Human-readable &quot;a-b, c-d&quot; summary of the holes, for status messages.</summary>
    public string Describe(uint limit)
    {
        // Caps the list so a badly fragmented file still gives a short status line.
        const int Shown = 8;
        var parts = Gaps(limit).Take(Shown).Select(g => $"{g.Start}-{g.End}").ToArray();
        return parts.Length == 0 ? "(no gaps)" : string.Join(", ", parts);
    }
}
