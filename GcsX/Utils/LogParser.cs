/*
 * Loads a flight log into a LogData holding per-message numeric series, a capped list of display
 * rows, events, mode changes, text messages and a start time derived from GPS records.
 * ParseLogFile picks a binary path or a text path. The binary path first scans the whole byte
 * array for packet offsets using FMT definitions. The text path first collects FMT column lists
 * from every line. Both then split the work into contiguous slices parsed on thread-pool tasks
 * into private chunk results, merge them in slice order, name mode numbers from a vehicle type
 * guessed from MSG rows, and sort the timed lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GcsX.ViewModels;
using MissionPlanner.Utilities;

namespace GcsX.Utils;

public static class LogParser
{
    /// <summary>
    /// Upper bound on raw rows kept for display; group series are still filled from every record
    /// beyond it.
    /// </summary>
    private const int MaxDisplayRows = 100000;
    private const int MinRecordLength = 3;

    /// <summary>
    /// Per-task accumulator for the text path; each ParseChunk call fills its own instance, so
    /// tasks share none of these collections until the merge in ParseLogFileParallel.
    /// </summary>
    private class ChunkResult
    {
        public List<LogRowItem> Rows { get; } = new();
        public Dictionary<string, LogGroupData> Groups { get; } = new();
        public List<LogEventItem> Events { get; } = new();
        public List<LogModeChangeItem> ModeChanges { get; } = new();
        public List<LogTextMessageItem> TextMessages { get; } = new();
        /// <summary>
        /// Pairs of log time in seconds and the absolute time decoded from a GPS record with status
        /// 3 or above; the pair with the smallest log time later anchors LogStartDateTime.
        /// </summary>
        public List<(double MsgTime, DateTime GpsDateTime)> GpsCalibrations { get; } = new();
    }

    /// <summary>
    /// Same shape as ChunkResult, filled by one binary-path task over its slice of packet offsets.
    /// </summary>
    private class BinChunkResult
    {
        public List<LogRowItem> Rows { get; } = new();
        public Dictionary<string, LogGroupData> Groups { get; } = new();
        public List<LogEventItem> Events { get; } = new();
        public List<LogModeChangeItem> ModeChanges { get; } = new();
        public List<LogTextMessageItem> TextMessages { get; } = new();
        public List<(double MsgTime, DateTime GpsDateTime)> GpsCalibrations { get; } = new();
    }

    /// <summary>
    /// Layout of one binary message type as declared by an FMT packet: Length is the whole packet
    /// size including the three header bytes, Format holds one type character per field, and
    /// InstanceColumn is the index of the column named I, or -1.
    /// </summary>
    private struct FmtDef
    {
        public byte Type;
        public byte Length;
        public string Name;
        public string Format;
        public string[] Columns;
        public int InstanceColumn;
    }

    /// <summary>
    /// Blocks until parsing completes, reporting progress from 0 to 1 through the optional
    /// callback; a cancelled token surfaces as an OperationCanceledException from the token checks
    /// or from the awaited tasks.
    /// </summary>
    public static LogData ParseLogFile(string filePath, Action<double>? progressCallback = null, CancellationToken cancellationToken = default)
    {
        // Binary logs begin with the sync bytes 0xA3 0x95; a file shorter than two bytes, or one
        // that cannot be opened, leaves this false, and the empty catch lets the extension check
        // below decide instead.
        bool isBinary = false;
        try
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length >= 2)
                {
                    int b1 = fs.ReadByte();
                    int b2 = fs.ReadByte();
                    if (b1 == 0xA3 && b2 == 0x95)
                        isBinary = true;
                }
            }
        }
        catch { }

        // A .bin extension forces the binary path even when the first bytes do not match, and a
        // file with the sync bytes goes binary whatever its name; everything else is read as
        // comma-separated text.
        if (isBinary || filePath.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
        {
            return ParseBinFile(filePath, progressCallback, cancellationToken);
        }

        return ParseLogFileParallel(filePath, progressCallback, cancellationToken);
    }

    /// <summary>
    /// Returns the index of the first column named exactly I (case-sensitive), or -1; both paths
    /// use it to split one message type into per-instance groups. Example: columns TimeUS, I,
    /// Status give 1.
    /// </summary>
    private static int FindInstanceColumn(string[] columns)
    {
        for (int i = 0; i < columns.Length; i++)
        {
            if (columns[i] == "I") return i;
        }
        return -1;
    }

    /// <summary>
    /// Works in three phases: read the whole file and walk it sequentially to record the start
    /// offset of every recognisable packet, decode slices of those offsets in parallel, then merge.
    /// The scan has to come first because a packet's length is known only from an FMT packet seen
    /// earlier in the file.
    /// </summary>
    private static LogData ParseBinFile(string filePath, Action<double>? progressCallback, CancellationToken cancellationToken)
    {
        progressCallback?.Invoke(0.05);
        // The whole file is held in memory; the tasks below index into this one array and only
        // read it.
        var fileBytes = File.ReadAllBytes(filePath);
        cancellationToken.ThrowIfCancellationRequested();
        progressCallback?.Invoke(0.15);

        var fmtDefs = new Dictionary<byte, FmtDef>();
        var packetOffsets = new List<int>();
        int i = 0;
        int length = fileBytes.Length;

        // Pre-populate FMT definition
        fmtDefs[128] = new FmtDef { Type = 128, Length = 89, Name = "FMT", Format = "BBnNZ", Columns = new[] { "Type", "Length", "Name", "Format", "Columns" }, InstanceColumn = -1 };

        // Scans for the sync pair; the bound keeps i + 2 readable for the type byte. After a
        // recognised packet, i jumps by its declared length; otherwise it moves one byte so the
        // scan can resynchronise after garbage or an unknown type.
        while (i < length - 2)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (fileBytes[i] == 0xA3 && fileBytes[i + 1] == 0x95)
            {
                byte msgType = fileBytes[i + 2];

                if (msgType == 128) // FMT
                {
                    // An FMT packet is 89 bytes: 3 header bytes, type, length, a 4-byte name, a
                    // 16-byte format string and a 64-byte comma-separated column list, matching
                    // the reads at i+3, i+4, i+5, i+9 and i+25. A truncated FMT at the end of the
                    // file is stepped over one byte at a time.
                    if (i + 89 <= length)
                    {
                        byte fmtType = fileBytes[i + 3];
                        byte fmtLen = fileBytes[i + 4];
                        // Fixed-width text fields are padded, so trailing NULs and spaces are
                        // trimmed from name, format and labels.
                        string name = Encoding.ASCII.GetString(fileBytes, i + 5, 4).TrimEnd('\0', ' ');
                        string format = Encoding.ASCII.GetString(fileBytes, i + 9, 16).TrimEnd('\0', ' ');
                        string labels = Encoding.ASCII.GetString(fileBytes, i + 25, 64).TrimEnd('\0', ' ');
                        // Column names are trimmed so the name matches in FindInstanceColumn and
                        // ProcessSpecialBinPacket see Status rather than " Status".
                        string[] columns = labels.Split(',').Select(c => c.Trim()).ToArray();

                        // A later FMT for the same type replaces the earlier definition for
                        // packets scanned after it. FMT packets are recorded in packetOffsets too,
                        // so they also become rows and an FMT group.
                        fmtDefs[fmtType] = new FmtDef { Type = fmtType, Length = fmtLen, Name = name, Format = format, Columns = columns, InstanceColumn = FindInstanceColumn(columns) };
                        packetOffsets.Add(i);
                        i += 89;
                    }
                    else
                    {
                        i++;
                    }
                }
                else
                {
                    // Data packets are kept only when their type was declared by an FMT earlier in
                    // the file; other packets are passed over byte by byte because their length is
                    // not yet known.
                    if (fmtDefs.TryGetValue(msgType, out var def))
                    {
                        // A declared length below 3 would not cover the header and, at 0, would
                        // leave i where it is forever, so such a definition is not followed; a
                        // packet that would run past the end of the array is dropped as well.
                        if (def.Length >= 3 && i + def.Length <= length)
                        {
                            packetOffsets.Add(i);
                            i += def.Length;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            else
            {
                i++;
            }
        }

        progressCallback?.Invoke(0.35);

        // Offsets are divided by packet count, not by bytes, so each task gets a near-equal share
        // and the last also takes the remainder. Example: 10 packets and 4 tasks give chunkSize 2
        // and slices 0-2, 2-4, 4-6 and 6-10. With fewer packets than tasks, chunkSize is 0 and the
        // last task takes them all.
        int totalPackets = packetOffsets.Count;
        // At least two tasks, even on a single-core machine.
        int threadCount = Math.Max(2, Environment.ProcessorCount);
        int chunkSize = totalPackets / threadCount;

        var tasks = new Task<BinChunkResult>[threadCount];

        for (int t = 0; t < threadCount; t++)
        {
            // Copy of the loop index so each lambda is bound to its own slice.
            int tLocal = t;
            int start = tLocal * chunkSize;
            int end = (tLocal == threadCount - 1) ? totalPackets : start + chunkSize;

            // Each task reads fileBytes, packetOffsets and fmtDefs, none of which is written after
            // the scan, and writes only to its own BinChunkResult.
            tasks[t] = Task.Run(() =>
            {
                var result = new BinChunkResult();
                // Caches the group name for each (type, instance) pair, so the label string is
                // built once per task rather than once per packet.
                var localInstanceLabels = new Dictionary<(byte MsgType, int InstanceValue), string>();

                for (int pIdx = start; pIdx < end; pIdx++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int offset = packetOffsets[pIdx];
                    byte msgType = fileBytes[offset + 2];
                    // The type byte is re-read from the packet and its definition looked up in the
                    // final table; a packet whose type has no definition is skipped.
                    if (!fmtDefs.TryGetValue(msgType, out var def)) continue;

                    int dataOffset = offset + 3;
                    // nextOffset is the limit passed to the field readers, so a format string
                    // longer than the packet yields zeros or empty strings instead of bytes from
                    // the following packet.
                    int nextOffset = offset + def.Length;

                    List<string>? fieldStrings = null;
                    // pIdx is the packet's position in the whole file, so only the first
                    // MaxDisplayRows packets across all slices produce display rows, and Index
                    // keeps that position.
                    if (pIdx < MaxDisplayRows)
                    {
                        fieldStrings = ParseFieldsToString(fileBytes, dataOffset, def.Format, nextOffset);
                        var row = new LogRowItem { Index = pIdx, Type = def.Name };
                        int vCount = fieldStrings.Count;
                        // Display rows always carry exactly 12 value cells, padded with empty
                        // strings; fields past the twelfth are not shown. The first field also
                        // serves as the time text.
                        for (int j = 0; j < 12; j++)
                        {
                            row.Values.Add(j < vCount ? fieldStrings[j] : string.Empty);
                        }
                        if (vCount > 0) row.TimeText = fieldStrings[0];
                        result.Rows.Add(row);
                    }

                    // Numeric values are decoded for every packet regardless of the display cap;
                    // string-typed fields decode as 0 here.
                    var values = ParseFieldsToDouble(fileBytes, dataOffset, def.Format, nextOffset);
                    var groupName = def.Name;

                    int instCol = def.InstanceColumn;
                    if (instCol != -1 && instCol < values.Count)
                    {
                        // The cast truncates the decoded double, so an instance of 1.0 becomes 1.
                        int instanceValue = (int)values[instCol];
                        if (!localInstanceLabels.TryGetValue((msgType, instanceValue), out var cachedName))
                        {
                            cachedName = def.Name + "[" + GetInstanceLabel(def.Name, instanceValue) + "]";
                            localInstanceLabels[(msgType, instanceValue)] = cachedName;
                        }
                        groupName = cachedName;
                    }

                    // A group's fields are created from the FMT column list the first time its
                    // name appears in this task; the merge relies on every task building the same
                    // field order for the same name.
                    if (!result.Groups.TryGetValue(groupName, out var group))
                    {
                        group = new LogGroupData { Name = groupName };
                        foreach (var col in def.Columns)
                        {
                            group.Fields.Add(new LogFieldData { Name = col });
                        }
                        AnnotateGpsFields(def.Name, group);
                        result.Groups[groupName] = group;
                    }

                    // The sample count becomes the timestamp only when the packet yields no
                    // values; otherwise the first value replaces it below.
                    var count = group.Fields[0].Values.Count;
                    var vLen = Math.Min(values.Count, group.Fields.Count);
                    double timestamp = count;
                    if (vLen > 0)
                    {
                        double val = values[0];
                        string fieldName = group.Fields[0].Name;
                        // The timestamp is scaled by the first column's name. TimeUS is tested
                        // first because it also contains Time: 2,500,000 µs gives 2.5 s. Names
                        // containing Time, or exactly T, are divided by 1000, and anything else is
                        // used as is.
                        if (fieldName.Contains("TimeUS")) timestamp = val / 1000000.0;
                        else if (fieldName.Contains("TimeMS") || fieldName.Contains("Time") || fieldName == "T") timestamp = val / 1000.0;
                        else timestamp = val;
                    }

                    // Every stored value gets the same timestamp. Fields beyond vLen get no sample
                    // for this packet, so field lists in one group can differ in length.
                    for (int j = 0; j < vLen; j++)
                    {
                        var col = group.Fields[j];
                        col.Values.Add(values[j]);
                        col.Timestamps.Add(timestamp);
                    }

                    // Only these five types feed the event, mode, text and GPS-time lists.
                    if (def.Name == "GPS" || def.Name == "EV" || def.Name == "ERR" || def.Name == "MODE" || def.Name == "MSG")
                    {
                        var typeStr = def.Name;
                        // MODE and MSG need their text fields; these are reused from the display
                        // row when one was built and decoded again otherwise.
                        ProcessSpecialBinPacket(def, values, (typeStr == "MODE" || typeStr == "MSG") ? (fieldStrings ?? ParseFieldsToString(fileBytes, dataOffset, def.Format, nextOffset)) : null, result);
                    }
                }

                return result;
            }, cancellationToken);
        }

        // Reported once all tasks have been started, before they finish.
        progressCallback?.Invoke(0.6);

        // Blocks the caller until every slice is done; a cancelled or faulted task rethrows here.
        BinChunkResult[] results = Task.WhenAll(tasks).GetAwaiter().GetResult();

        progressCallback?.Invoke(0.85);

        var groups = new Dictionary<string, LogGroupData>();
        var rows = new List<LogRowItem>();
        var events = new List<LogEventItem>();
        var modeChanges = new List<LogModeChangeItem>();
        var textMessages = new List<LogTextMessageItem>();
        var gpsCalibrations = new List<(double MsgTime, DateTime GpsDateTime)>();

        // Results are merged in task order, and because slices are contiguous in the file, each
        // merged series stays in file order.
        foreach (var res in results)
        {
            rows.AddRange(res.Rows);
            events.AddRange(res.Events);
            modeChanges.AddRange(res.ModeChanges);
            textMessages.AddRange(res.TextMessages);
            gpsCalibrations.AddRange(res.GpsCalibrations);

            foreach (var kvp in res.Groups)
            {
                // The merged group takes field names and descriptions from the first task that
                // produced it, then receives every task's samples, matched field by field by
                // index.
                if (!groups.TryGetValue(kvp.Key, out var existing))
                {
                    existing = new LogGroupData { Name = kvp.Key };
                    foreach (var f in kvp.Value.Fields)
                    {
                        existing.Fields.Add(new LogFieldData { Name = f.Name, Description = f.Description });
                    }
                    groups[kvp.Key] = existing;
                }

                for (int fieldIndex = 0; fieldIndex < kvp.Value.Fields.Count; fieldIndex++)
                {
                    existing.Fields[fieldIndex].Values.AddRange(kvp.Value.Fields[fieldIndex].Values);
                    existing.Fields[fieldIndex].Timestamps.AddRange(kvp.Value.Fields[fieldIndex].Timestamps);
                }
            }
        }

        // The log's absolute start is the GPS time of the earliest calibrated record minus its log
        // time. Example: a record at 120 s with GPS time 10:02:00 gives a start of 10:00:00.
        // Without a qualifying GPS record the start stays DateTime.MinValue and HasLogTimeOffset
        // is false.
        var epochUtc = DateTime.MinValue;
        bool hasEpochUtc = false;
        if (gpsCalibrations.Count > 0)
        {
            // Earliest by log time rather than by list position, since the list is grouped by
            // task.
            var earliest = gpsCalibrations.OrderBy(c => c.MsgTime).First();
            epochUtc = earliest.GpsDateTime.AddSeconds(-earliest.MsgTime);
            hasEpochUtc = true;
        }

        // Events keep their log-relative time; Time is copied from OriginalTime and the GPS start
        // is not added.
        foreach (var evt in events)
        {
            evt.Time = evt.OriginalTime;
        }

        // Guesses the vehicle from the first MSG display row whose value cells mention Copter,
        // Plane or Rover, tested in that order in each cell. Only MSG rows within the display cap
        // are searched, and the result picks the mode table used below.
        string vehicleType = "Unknown";
        foreach (var r in rows)
        {
            if (r.Type == "MSG")
            {
                foreach (var v in r.Values)
                {
                    if (v.Contains("Copter", StringComparison.OrdinalIgnoreCase) || v.Contains("ArduCopter", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicleType = "Copter";
                        break;
                    }
                    else if (v.Contains("Plane", StringComparison.OrdinalIgnoreCase) || v.Contains("ArduPlane", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicleType = "Plane";
                        break;
                    }
                    else if (v.Contains("Rover", StringComparison.OrdinalIgnoreCase) || v.Contains("ArduRover", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicleType = "Rover";
                        break;
                    }
                }
                if (vehicleType != "Unknown") break;
            }
        }

        // Numeric mode values become names for the detected vehicle, e.g. 5 becomes LOITER for
        // Copter and FLY_BY_WIRE_A for Plane; textual modes are only upper-cased.
        foreach (var mode in modeChanges)
        {
            mode.Time = mode.OriginalTime;
            if (int.TryParse(mode.Mode, out var modeNum))
            {
                mode.Mode = GetModeName(modeNum, vehicleType);
            }
            else
            {
                mode.Mode = mode.Mode.ToUpperInvariant();
            }
        }

        // OrderBy is stable, so entries with equal times keep their merge order.
        events = events.OrderBy(e => e.Time).ToList();
        modeChanges = modeChanges.OrderBy(m => m.Time).ToList();
        textMessages = textMessages.OrderBy(m => m.Time).ToList();

        progressCallback?.Invoke(1.0);

        return new LogData
        {
            Groups = groups.Values.OrderBy(g => g.Name).ToList(),
            Rows = rows,
            Events = events,
            ModeChanges = modeChanges,
            TextMessages = textMessages,
            LogStartDateTime = epochUtc,
            HasLogTimeOffset = hasEpochUtc
        };
    }

    /// <summary>
    /// Decodes one packet's fields into text for display by walking the format string and advancing
    /// by each field's width, even when a field lies past limit. Numbers use the invariant culture,
    /// so 12.5 never prints as 12,5.
    /// </summary>
    private static List<string> ParseFieldsToString(byte[] buffer, int offset, string format, int limit)
    {
        var result = new List<string>(format.Length);
        int pos = offset;
        foreach (char type in format)
        {
            var pair = GetValueAndSize(type, buffer, pos, limit);
            result.Add(Convert.ToString(pair.val, CultureInfo.InvariantCulture) ?? string.Empty);
            pos += pair.size;
        }
        return result;
    }

    /// <summary>
    /// Decodes the same fields as doubles for the numeric series; 'n', 'N', 'Z' and 'a' reach
    /// ReadDouble's default and read as 0 while still advancing by their width.
    /// </summary>
    private static List<double> ParseFieldsToDouble(byte[] buffer, int offset, string format, int limit)
    {
        var result = new List<double>(format.Length);
        int pos = offset;
        foreach (char type in format)
        {
            int size = GetFieldSize(type);
            result.Add(ReadDouble(type, buffer, pos, limit, size));
            pos += size;
        }
        return result;
    }

    /// <summary>
    /// Returns 0 when the field would cross limit, which is clamped to the array length, so a short
    /// packet never reads into the next one. Scaled codes divide the raw integer: 'c', 'C', 'e' and
    /// 'E' by 100 (1234 gives 12.34) and 'L' by 10^7 (473977418 gives 47.3977418).
    /// </summary>
    private static double ReadDouble(char type, byte[] message, int offset, int limit, int fieldSize)
    {
        if (limit > message.Length) limit = message.Length;
        if (offset < 0 || offset + fieldSize > limit) return 0.0;

        switch (type)
        {
            // The sbyte cast keeps negatives: a raw 0xFF reads as -1.
            case 'b': return (sbyte)message[offset];
            case 'B':
            case 'M': return message[offset];
            // BitConverter reads in the machine's byte order, directly from the buffer at offset.
            case 'h': return BitConverter.ToInt16(message, offset);
            case 'H': return BitConverter.ToUInt16(message, offset);
            case 'i': return BitConverter.ToInt32(message, offset);
            case 'I': return BitConverter.ToUInt32(message, offset);
            case 'q': return BitConverter.ToInt64(message, offset);
            case 'Q': return BitConverter.ToUInt64(message, offset);
            case 'f': return BitConverter.ToSingle(message, offset);
            case 'd': return BitConverter.ToDouble(message, offset);
            case 'c': return BitConverter.ToInt16(message, offset) / 100.0;
            case 'C': return BitConverter.ToUInt16(message, offset) / 100.0;
            case 'e': return BitConverter.ToInt32(message, offset) / 100.0;
            case 'E': return BitConverter.ToUInt32(message, offset) / 100.0;
            case 'L': return BitConverter.ToInt32(message, offset) / 10000000.0;
            default: return 0.0;
        }
    }

    /// <summary>
    /// Byte widths per format character. ParseFieldsToDouble and GetValueAndSize both advance by
    /// these sizes, so a change here moves every later field in a packet. Unknown characters count
    /// as one byte.
    /// </summary>
    private static int GetFieldSize(char type)
    {
        return type switch
        {
            'b' or 'B' or 'M' => 1,
            'h' or 'H' or 'c' or 'C' => 2,
            'i' or 'I' or 'n' or 'e' or 'E' or 'f' or 'L' => 4,
            'q' or 'Q' or 'd' => 8,
            'N' => 16,
            'Z' or 'a' => 64,
            _ => 1
        };
    }

    /// <summary>
    /// Returns the decoded value, boxed, together with the width to advance by.
    /// </summary>
    private static (object val, int size) GetValueAndSize(char type, byte[] message, int offset, int limit)
    {
        if (limit > message.Length) limit = message.Length;
        int size = GetFieldSize(type);
        if (offset < 0 || offset + size > limit)
        {
            // A field that does not fit before limit yields an empty string for text types and 0
            // for others, but still reports its full width, so later fields keep their positions.
            return ((type == 'N' || type == 'Z' || type == 'a' || type == 'n') ? string.Empty : 0, size);
        }

        switch (type)
        {
            case 'b': return ((sbyte)message[offset], 1);
            case 'B':
            case 'M': return (message[offset], 1);
            case 'h': return (BitConverter.ToInt16(message, offset), 2);
            case 'H': return (BitConverter.ToUInt16(message, offset), 2);
            case 'i': return (BitConverter.ToInt32(message, offset), 4);
            case 'I': return (BitConverter.ToUInt32(message, offset), 4);
            case 'q': return (BitConverter.ToInt64(message, offset), 8);
            case 'Q': return (BitConverter.ToUInt64(message, offset), 8);
            case 'f': return (BitConverter.ToSingle(message, offset), 4);
            case 'd': return (BitConverter.ToDouble(message, offset), 8);
            case 'c': return (BitConverter.ToInt16(message, offset) / 100.0, 2);
            case 'C': return (BitConverter.ToUInt16(message, offset) / 100.0, 2);
            case 'e': return (BitConverter.ToInt32(message, offset) / 100.0, 4);
            case 'E': return (BitConverter.ToUInt32(message, offset) / 100.0, 4);
            case 'L': return (BitConverter.ToInt32(message, offset) / 10000000.0, 4);
            // Text fields are ASCII with NUL padding trimmed from both ends.
            case 'n': return (Encoding.ASCII.GetString(message, offset, 4).Trim('\0'), 4);
            case 'N': return (Encoding.ASCII.GetString(message, offset, 16).Trim('\0'), 16);
            case 'Z': return (Encoding.ASCII.GetString(message, offset, 64).Trim('\0'), 64);
            // Array fields are not decoded; they show this fixed placeholder text.
            case 'a': return ("int16[32]", 64);
            default: return (0, 1);
        }
    }

    /// <summary>
    /// Text path in two passes over the file. The first collects every FMT line so that each chunk
    /// task knows all column lists, wherever in the file they appear. The second splits the file
    /// into byte ranges parsed in parallel.
    /// </summary>
    private static LogData ParseLogFileParallel(
        string filePath,
        Action<double>? progressCallback,
        CancellationToken cancellationToken)
    {
        var fmtFormats = new Dictionary<string, string[]>();
        progressCallback?.Invoke(0.05);

        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var sr = new StreamReader(fs))
        {
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (line.StartsWith("FMT,", StringComparison.Ordinal))
                {
                    // FMT lines read: FMT, type, length, name, format, then the columns; parts[3]
                    // is the message name and everything from parts[5] on is the column list.
                    // Example: "FMT, 129, 23, XYZ, QBf, TimeUS,I,Val" maps XYZ to [TimeUS, I,
                    // Val]. Lines with fewer than six parts are ignored.
                    var parts = line.Split(',');
                    if (parts.Length >= 6)
                    {
                        var type = parts[3].Trim();
                        var cols = string.Join(",", parts.Skip(5)).Trim().Split(',');
                        for (int i = 0; i < cols.Length; i++)
                        {
                            cols[i] = cols[i].Trim();
                        }
                        // A later FMT line for the same name replaces the earlier column list.
                        fmtFormats[type] = cols;
                    }
                }
            }
        }

        progressCallback?.Invoke(0.15);

        long fileLength = 0;
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            fileLength = fs.Length;
        }

        int threadCount = Math.Max(2, Environment.ProcessorCount);
        // Equal byte ranges; the last task also takes the remainder. Example: a 1000-byte file and
        // 4 tasks give ranges starting at 0, 250, 500 and 750.
        long chunkSize = fileLength / threadCount;
        var tasks = new Task<ChunkResult>[threadCount];

        for (int i = 0; i < threadCount; i++)
        {
            int iLocal = i;
            long start = iLocal * chunkSize;
            long end = (iLocal == threadCount - 1) ? fileLength : start + chunkSize;

            // Each task opens its own FileStream, so no two tasks share a stream position;
            // fmtFormats is only read from here on.
            tasks[iLocal] = Task.Run(() => ParseChunk(filePath, start, end, fmtFormats, cancellationToken), cancellationToken);
        }

        progressCallback?.Invoke(0.5);

        // Blocks until every chunk is parsed; a cancelled or faulted task rethrows here.
        var results = Task.WhenAll(tasks).GetAwaiter().GetResult();

        progressCallback?.Invoke(0.85);

        var groups = new Dictionary<string, LogGroupData>();
        var rows = new List<LogRowItem>();
        int totalRows = 0;
        var events = new List<LogEventItem>();
        var modeChanges = new List<LogModeChangeItem>();
        var textMessages = new List<LogTextMessageItem>();
        var gpsCalibrations = new List<(double MsgTime, DateTime GpsDateTime)>();

        foreach (var res in results)
        {
            // Index is renumbered across chunks in merge order. Each chunk already stopped at
            // MaxDisplayRows rows of its own, and the merged list also stops at MaxDisplayRows, so
            // later rows still advance the counter but are not kept.
            foreach (var row in res.Rows)
            {
                row.Index = totalRows++;
                if (rows.Count < MaxDisplayRows) rows.Add(row);
            }
            events.AddRange(res.Events);
            modeChanges.AddRange(res.ModeChanges);
            textMessages.AddRange(res.TextMessages);
            gpsCalibrations.AddRange(res.GpsCalibrations);

            // Chunks cover consecutive byte ranges, so appending them in task order keeps every
            // series in file order.
            foreach (var kvp in res.Groups)
            {
                string key = kvp.Key;
                var partialGroup = kvp.Value;

                if (!groups.TryGetValue(key, out var existing))
                {
                    existing = new LogGroupData { Name = key };
                    foreach (var f in partialGroup.Fields)
                    {
                        existing.Fields.Add(new LogFieldData { Name = f.Name, Description = f.Description });
                    }
                    groups[key] = existing;
                }

                for (int i = 0; i < partialGroup.Fields.Count; i++)
                {
                    var partialField = partialGroup.Fields[i];
                    var existingField = existing.Fields[i];
                    existingField.Values.AddRange(partialField.Values);
                    existingField.Timestamps.AddRange(partialField.Timestamps);
                }
            }
        }

        var epochUtc = DateTime.MinValue;
        bool hasEpochUtc = false;
        if (gpsCalibrations.Count > 0)
        {
            // Same start-time derivation as the binary path: the GPS time of the record with the
            // smallest log time, minus that log time.
            var earliest = gpsCalibrations.OrderBy(c => c.MsgTime).First();
            epochUtc = earliest.GpsDateTime.AddSeconds(-earliest.MsgTime);
            hasEpochUtc = true;
        }

        foreach (var evt in events)
        {
            evt.Time = evt.OriginalTime;
        }

        // Same vehicle detection as the binary path; here the cells are the trimmed
        // comma-separated values of MSG lines.
        string vehicleType = "Unknown";
        foreach (var r in rows)
        {
            if (r.Type == "MSG")
            {
                foreach (var v in r.Values)
                {
                    if (v.Contains("Copter", StringComparison.OrdinalIgnoreCase) || v.Contains("ArduCopter", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicleType = "Copter";
                        break;
                    }
                    else if (v.Contains("Plane", StringComparison.OrdinalIgnoreCase) || v.Contains("ArduPlane", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicleType = "Plane";
                        break;
                    }
                    else if (v.Contains("Rover", StringComparison.OrdinalIgnoreCase) || v.Contains("ArduRover", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicleType = "Rover";
                        break;
                    }
                }
                if (vehicleType != "Unknown") break;
            }
        }

        foreach (var mode in modeChanges)
        {
            // Mode names are resolved only after the merge, because the vehicle type comes from
            // rows that any chunk may hold.
            mode.Time = mode.OriginalTime;
            if (int.TryParse(mode.Mode, out var modeNum))
            {
                mode.Mode = GetModeName(modeNum, vehicleType);
            }
            else
            {
                mode.Mode = mode.Mode.ToUpperInvariant();
            }
        }

        events = events.OrderBy(e => e.Time).ToList();
        modeChanges = modeChanges.OrderBy(m => m.Time).ToList();
        textMessages = textMessages.OrderBy(m => m.Time).ToList();

        progressCallback?.Invoke(1.0);

        return new LogData
        {
            Groups = groups.Values.OrderBy(g => g.Name).ToList(),
            Rows = rows,
            Events = events,
            ModeChanges = modeChanges,
            TextMessages = textMessages,
            LogStartDateTime = epochUtc,
            HasLogTimeOffset = hasEpochUtc
        };
    }

    /// <summary>
    /// Parses the lines that begin inside [startOffset, endOffset] with a private FileStream and
    /// ChunkResult.
    /// </summary>
    private static ChunkResult ParseChunk(
        string filePath, 
        long startOffset, 
        long endOffset, 
        Dictionary<string, string[]> fmtFormats,
        CancellationToken cancellationToken)
    {
        var result = new ChunkResult();
        
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            fs.Seek(startOffset, SeekOrigin.Begin);
            if (startOffset > 0)
            {
                // Any chunk but the first starts mid-line, so the partial line is discarded; the
                // previous chunk reads it in full because it keeps going until its position passes
                // its own end.
                ReadRawLine(fs);
            }

            // Lines are read straight from the file stream, so its position is the start of
            // the next line and each line belongs to exactly one chunk.
            string? line;
            // A line is read while its first byte lies at or before endOffset, so a line starting
            // exactly at endOffset belongs to this chunk and is the one the next chunk discards.
            while (fs.Position <= endOffset && (line = ReadRawLine(fs)) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // FMT lines are skipped because their columns were already collected in the first
                // pass.
                if (line.StartsWith("FMT,", StringComparison.Ordinal)) continue;

                ParseLineForChunk(line, result, fmtFormats);
            }
        }

        return result;
    }

    /// <summary>One UTF-8 line without its terminator; null at the end of the stream.</summary>
    private static string? ReadRawLine(Stream fs)
    {
        // Reads byte by byte rather than through a StreamReader, whose buffering would move
        // fs.Position ahead of the text returned and break the chunk boundary test.
        var bytes = new List<byte>(128);
        int b;
        while ((b = fs.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
        // End of stream with nothing read gives null; an empty line gives an empty string, and a
        // final line without '\n' is still returned. A trailing '\r' is dropped so CRLF files
        // behave like LF files.
        if (b < 0 && bytes.Count == 0) return null;
        if (bytes.Count > 0 && bytes[^1] == '\r') bytes.RemoveAt(bytes.Count - 1);
        // Decoding the whole line at once keeps multi-byte UTF-8 characters intact.
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Turns one text record into a display row while this chunk has fewer than MaxDisplayRows,
    /// and, when its type has an FMT column list, into one sample per field of the matching group.
    /// parts[0] is the type, so FMT column k lives in parts[k + 1].
    /// </summary>
    private static void ParseLineForChunk(string? line, ChunkResult result, Dictionary<string, string[]> fmtFormats)
    {
        if (string.IsNullOrWhiteSpace(line)) return;

        var parts = line.Split(',');
        // A line with no comma carries no values and is ignored.
        if (parts.Length < 2) return;

        var type = parts[0].Trim();

        if (result.Rows.Count < MaxDisplayRows)
        {
            // Index is left unset here; ParseLogFileParallel numbers the rows when it merges
            // chunks.
            var row = new LogRowItem { Type = type };
            int valCount = parts.Length - 1;
            for (int i = 0; i < 12; i++)
            {
                row.Values.Add(i < valCount ? parts[i + 1].Trim() : string.Empty);
            }
            if (valCount > 0) row.TimeText = parts[1].Trim();
            result.Rows.Add(row);
        }

        if (fmtFormats.TryGetValue(type, out var cols))
        {
            var groupName = type;
            var instanceCol = FindInstanceColumn(cols);
            if (instanceCol != -1 && instanceCol + 1 < parts.Length && int.TryParse(parts[instanceCol + 1].Trim(), out var gpsInstance))
            {
                groupName = type + "[" + GetInstanceLabel(type, gpsInstance) + "]";
            }

            if (!result.Groups.TryGetValue(groupName, out var group))
            {
                group = new LogGroupData { Name = groupName };
                // Fields follow the FMT column order, so field i is fed from parts[i + 1].
                foreach (var col in cols) group.Fields.Add(new LogFieldData { Name = col });
                AnnotateGpsFields(type, group);
                result.Groups[groupName] = group;
            }

            // Starts as the group's sample count, so a record whose first field is not numeric
            // still gets an increasing timestamp.
            double count = group.Fields[0].Values.Count;
            var vLen = Math.Min(parts.Length - 1, group.Fields.Count);
            bool firstIsNum = false;
            double firstVal = 0.0;

            if (vLen > 0)
            {
                // The first field is parsed once and reused as both the timestamp source and field
                // 0's value. With the invariant culture, 1.5e3 and signed values parse. A first
                // column named TimeUS turns 1500000 into 1.5 s; names containing Time, or exactly
                // T, are divided by 1000.
                firstIsNum = double.TryParse(parts[1].AsSpan().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out firstVal);
                if (firstIsNum)
                {
                    double val = firstVal;
                    string fieldName = group.Fields[0].Name;
                    if (fieldName.Contains("TimeUS")) count = val / 1000000.0;
                    else if (fieldName.Contains("TimeMS") || fieldName.Contains("Time") || fieldName == "T") count = val / 1000.0;
                    else count = val;
                }
            }

            for (int i = 0; i < vLen; i++)
            {
                double val;
                bool isNum;
                if (i == 0)
                {
                    val = firstVal;
                    isNum = firstIsNum;
                }
                else
                {
                    // Non-numeric fields such as message text are stored as 0, so each value keeps
                    // its matching timestamp entry.
                    isNum = double.TryParse(parts[i + 1].AsSpan().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out val);
                }
                var col = group.Fields[i];
                col.Values.Add(isNum ? val : 0.0);
                col.Timestamps.Add(count);
            }

            // These types also feed events, modes, text messages and GPS time pairs, read from the
            // raw parts.
            if (type == "GPS" || type == "EV" || type == "ERR" || type == "MODE" || type == "MSG")
            {
                ProcessSpecialTextPacket(type, parts, cols, result);
            }
        }
    }

    /// <summary>
    /// Single-threaded variant that adds to dictionaries passed in. An FMT line registers its
    /// columns in fmtFormats, and a data line appends to the group named by its type only, without
    /// instance splitting. Field 0's raw value becomes the timestamp when the first column name
    /// contains Time, with no unit scaling; otherwise the group's prior sample count is used.
    /// </summary>
    private static LogRowItem? ParseLine(string? line, int index, Dictionary<string, LogGroupData> groups, Dictionary<string, string[]> fmtFormats)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        var parts = line.Split(',');
        if (parts.Length < 2) return null;

        var type = parts[0].Trim();
        var row = new LogRowItem { Index = index, Type = type };

        int valCount = parts.Length - 1;
        for (int i = 0; i < 12; i++)
        {
            row.Values.Add(i < valCount ? parts[i + 1].Trim() : string.Empty);
        }
        if (valCount > 0) row.TimeText = parts[1].Trim();

        // FMT lines also produce a display row; their columns take effect for data lines processed
        // after this one.
        if (type == "FMT")
        {
            if (parts.Length >= 6)
            {
                var fmtType = parts[3].Trim();
                var cols = string.Join(",", parts.Skip(5)).Trim().Split(',');
                for (int i = 0; i < cols.Length; i++)
                {
                    cols[i] = cols[i].Trim();
                }
                fmtFormats[fmtType] = cols;
            }
        }
        else if (fmtFormats.TryGetValue(type, out var cols))
        {
            if (!groups.TryGetValue(type, out var group))
            {
                group = new LogGroupData { Name = type };
                foreach (var col in cols) group.Fields.Add(new LogFieldData { Name = col });
                groups[type] = group;
            }

            double count = group.Fields[0].Values.Count;
            var vLen = Math.Min(parts.Length - 1, group.Fields.Count);
            for (int i = 0; i < vLen; i++)
            {
                // Only field 0 can replace the timestamp, and it does so before field 0's own
                // entry is added, so every field of the record shares it; a non-numeric field 0
                // leaves the sample count in place.
                if (double.TryParse(parts[i + 1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                {
                    group.Fields[i].Values.Add(val);
                    if (i == 0 && (group.Fields[0].Name.Contains("Time") || group.Fields[0].Name.Contains("TimeUS") || group.Fields[0].Name.Contains("TimeMS"))) 
                    {
                        count = val;
                    }
                    group.Fields[i].Timestamps.Add(count);
                }
                else
                {
                    group.Fields[i].Values.Add(0.0);
                    group.Fields[i].Timestamps.Add(count);
                }
            }
        }
        return row;
    }

    /// <summary>
    /// Turns a decoded binary record of type GPS, EV, ERR, MSG or MODE into an entry of the task's
    /// side lists. Columns are found by name, ignoring case, so one code path serves FMT layouts
    /// with different time or week column names.
    /// </summary>
    private static void ProcessSpecialBinPacket(FmtDef def, List<double> rawVals, List<string>? fieldStrings, BinChunkResult result)
    {
        var weekIdx = Array.FindIndex(def.Columns, c => c.Equals("Week", StringComparison.OrdinalIgnoreCase) || c.Equals("GWk", StringComparison.OrdinalIgnoreCase));
        var gmsIdx = -1;
        var timeIdx = -1;
        var timeUsIdx = Array.FindIndex(def.Columns, c => c.Equals("TimeUS", StringComparison.OrdinalIgnoreCase));
        var timeMsIdx = Array.FindIndex(def.Columns, c => c.Equals("TimeMS", StringComparison.OrdinalIgnoreCase));
        var timeIdxNum = Array.FindIndex(def.Columns, c => c.Equals("Time", StringComparison.OrdinalIgnoreCase));
        var tIdx = Array.FindIndex(def.Columns, c => c.Equals("T", StringComparison.OrdinalIgnoreCase));
        var gmsIdxRaw = Array.FindIndex(def.Columns, c => c.Equals("GMS", StringComparison.OrdinalIgnoreCase));

        // Time column preference is TimeUS, then TimeMS, then Time, then T, else column 0. Only
        // TimeUS is treated as microseconds; every other choice, including the column-0 fallback,
        // is divided by 1000.
        if (timeUsIdx != -1) timeIdx = timeUsIdx;
        else if (timeMsIdx != -1) timeIdx = timeMsIdx;
        else if (timeIdxNum != -1) timeIdx = timeIdxNum;
        else if (tIdx != -1) timeIdx = tIdx;
        else timeIdx = 0;

        // GPS milliseconds of the week come from GMS, or from T when GMS is absent.
        if (gmsIdxRaw != -1) gmsIdx = gmsIdxRaw;
        else if (tIdx != -1) gmsIdx = tIdx;

        var typeName = def.Name.ToUpperInvariant();
        if (typeName == "GPS")
        {
            var statusIdx = Array.FindIndex(def.Columns, c => c.Equals("Status", StringComparison.OrdinalIgnoreCase));
            if (weekIdx != -1 && gmsIdx != -1 && statusIdx != -1 && timeIdx != -1)
            {
                // Every needed column must have a decoded value, or the record adds nothing.
                if (statusIdx < rawVals.Count && weekIdx < rawVals.Count && gmsIdx < rawVals.Count && timeIdx < rawVals.Count)
                {
                    int statusVal = (int)rawVals[statusIdx];
                    // Only records with status 3 or above contribute; on the GpsStatusDescription
                    // scale that is a 3D fix or better.
                    if (statusVal >= 3)
                    {
                        int week = (int)rawVals[weekIdx];
                        double gms = rawVals[gmsIdx];
                        double msgTime = rawVals[timeIdx];
                        double msgTimeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;

                        // GMS is in milliseconds, so it is divided by 1000 before the
                        // week-and-seconds conversion; a result equal to DateTime.MinValue is not
                        // kept.
                        var gpsDateTime = DFLog.gpsTimeToTime(week, gms / 1000.0);
                        if (gpsDateTime != DateTime.MinValue)
                        {
                            result.GpsCalibrations.Add((msgTimeSec, gpsDateTime));
                        }
                    }
                }
            }
        }
        else if (typeName == "EV")
        {
            var idIdx = Array.FindIndex(def.Columns, c => c.Equals("Id", StringComparison.OrdinalIgnoreCase));
            if (idIdx != -1 && timeIdx != -1)
            {
                if (idIdx < rawVals.Count && timeIdx < rawVals.Count)
                {
                    int eventVal = (int)rawVals[idIdx];
                    double msgTime = rawVals[timeIdx];
                    double msgTimeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;

                    // Event ids are cast to byte before the enum lookup; ids with no enum member
                    // become EVENT_<id>, e.g. EVENT_250.
                    var evtName = Enum.IsDefined(typeof(DFLog.Log_Event), (byte)eventVal)
                        ? ((DFLog.Log_Event)(byte)eventVal).ToString()
                        : $"EVENT_{eventVal}";

                    result.Events.Add(new LogEventItem
                    {
                        OriginalTime = msgTimeSec,
                        Message = evtName,
                        IsError = false
                    });
                }
            }
        }
        else if (typeName == "ERR")
        {
            var subsysIdx = Array.FindIndex(def.Columns, c => c.Equals("Subsys", StringComparison.OrdinalIgnoreCase));
            var eCodeIdx = Array.FindIndex(def.Columns, c => c.Equals("ECode", StringComparison.OrdinalIgnoreCase));
            if (subsysIdx != -1 && eCodeIdx != -1 && timeIdx != -1)
            {
                if (subsysIdx < rawVals.Count && eCodeIdx < rawVals.Count && timeIdx < rawVals.Count)
                {
                    int subsysVal = (int)rawVals[subsysIdx];
                    int eCodeVal = (int)rawVals[eCodeIdx];
                    double msgTime = rawVals[timeIdx];
                    double msgTimeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;

                    // Subsystem and error code are looked up in the same way, giving messages like
                    // "Subsys_42 - Code_1" when neither has an enum member.
                    var subsysName = Enum.IsDefined(typeof(DFLog.LogErrorSubsystem), (byte)subsysVal)
                        ? ((DFLog.LogErrorSubsystem)(byte)subsysVal).ToString()
                        : $"Subsys_{subsysVal}";
                    var eCodeName = Enum.IsDefined(typeof(DFLog.LogErrorCode), (byte)eCodeVal)
                        ? ((DFLog.LogErrorCode)(byte)eCodeVal).ToString()
                        : $"Code_{eCodeVal}";

                    var errName = $"{subsysName} - {eCodeName}";

                    result.Events.Add(new LogEventItem
                    {
                        OriginalTime = msgTimeSec,
                        Message = errName,
                        IsError = true
                    });
                }
            }
        }
        else if (typeName == "MSG")
        {
            // The text comes from the decoded string fields, so the message column must be a text
            // type in the format; blank messages are skipped. Unlike events and modes, the
            // converted time goes straight into Time.
            var msgCol = Array.FindIndex(def.Columns, c => c.Equals("Message", StringComparison.OrdinalIgnoreCase) || c.Equals("Msg", StringComparison.OrdinalIgnoreCase));
            if (msgCol != -1 && fieldStrings != null && msgCol < fieldStrings.Count && timeIdx < rawVals.Count)
            {
                var msgStr = fieldStrings[msgCol];
                if (!string.IsNullOrWhiteSpace(msgStr))
                {
                    double msgTime = rawVals[timeIdx];
                    result.TextMessages.Add(new LogTextMessageItem
                    {
                        Time = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0,
                        Text = msgStr
                    });
                }
            }
        }
        else if (typeName == "MODE")
        {
            var modeIdx = Array.FindIndex(def.Columns, c => c.Equals("Mode", StringComparison.OrdinalIgnoreCase));
            var modeNumIdx = Array.FindIndex(def.Columns, c => c.Equals("ModeNum", StringComparison.OrdinalIgnoreCase));
            if (timeIdx != -1 && timeIdx < rawVals.Count)
            {
                double msgTime = rawVals[timeIdx];
                double time = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;
                var modeVal = string.Empty;

                if (modeIdx != -1 && fieldStrings != null && modeIdx < fieldStrings.Count)
                {
                    modeVal = fieldStrings[modeIdx];
                }

                // When Mode is missing, blank or numeric, as a 'B' or 'M' field decodes to digits,
                // the ModeNum column is used if present. The number is turned into a name after
                // the merge, once the vehicle type is known.
                if (string.IsNullOrWhiteSpace(modeVal) || double.TryParse(modeVal, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    if (modeNumIdx != -1 && modeNumIdx < rawVals.Count)
                    {
                        modeVal = ((int)rawVals[modeNumIdx]).ToString();
                    }
                }

                if (!string.IsNullOrWhiteSpace(modeVal))
                {
                    result.ModeChanges.Add(new LogModeChangeItem
                    {
                        OriginalTime = time,
                        Mode = modeVal
                    });
                }
            }
        }
    }

    /// <summary>
    /// Text-path counterpart of ProcessSpecialBinPacket: columns are found by name in the FMT list
    /// and read from parts at column index + 1, since parts[0] holds the type. A value that fails
    /// to parse drops the record instead of reading as 0.
    /// </summary>
    private static void ProcessSpecialTextPacket(string type, string[] parts, string[] cols, ChunkResult result)
    {
        var weekIdx = Array.FindIndex(cols, c => c.Equals("Week", StringComparison.OrdinalIgnoreCase) || c.Equals("GWk", StringComparison.OrdinalIgnoreCase));
        var gmsIdx = -1;
        var timeIdx = -1;
        var timeUsIdx = Array.FindIndex(cols, c => c.Equals("TimeUS", StringComparison.OrdinalIgnoreCase));
        var timeMsIdx = Array.FindIndex(cols, c => c.Equals("TimeMS", StringComparison.OrdinalIgnoreCase));
        var timeIdxNum = Array.FindIndex(cols, c => c.Equals("Time", StringComparison.OrdinalIgnoreCase));
        var tIdx = Array.FindIndex(cols, c => c.Equals("T", StringComparison.OrdinalIgnoreCase));
        var gmsIdxRaw = Array.FindIndex(cols, c => c.Equals("GMS", StringComparison.OrdinalIgnoreCase));

        // Same time-column preference as the binary path; only a TimeUS column is divided by
        // 1,000,000, every other choice by 1000.
        if (timeUsIdx != -1) timeIdx = timeUsIdx;
        else if (timeMsIdx != -1) timeIdx = timeMsIdx;
        else if (timeIdxNum != -1) timeIdx = timeIdxNum;
        else if (tIdx != -1) timeIdx = tIdx;
        else timeIdx = 0;

        if (gmsIdxRaw != -1) gmsIdx = gmsIdxRaw;
        else if (tIdx != -1) gmsIdx = tIdx;

        var typeName = type.ToUpperInvariant();
        if (typeName == "GPS")
        {
            var statusIdx = Array.FindIndex(cols, c => c.Equals("Status", StringComparison.OrdinalIgnoreCase));
            if (weekIdx != -1 && gmsIdx != -1 && statusIdx != -1 && timeIdx != -1)
            {
                if (statusIdx + 1 < parts.Length && weekIdx + 1 < parts.Length && gmsIdx + 1 < parts.Length && timeIdx + 1 < parts.Length)
                {
                    // Status and week must parse as integers, and the record counts only from
                    // status 3 upward.
                    if (int.TryParse(parts[statusIdx + 1], out var status) && status >= 3)
                    {
                        if (int.TryParse(parts[weekIdx + 1], out var week) &&
                            double.TryParse(parts[gmsIdx + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var gms) &&
                            double.TryParse(parts[timeIdx + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var msgTime))
                        {
                            double msgTimeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;

                            // GMS milliseconds become seconds of the week before conversion; a
                            // DateTime.MinValue result is not kept.
                            var gpsDateTime = DFLog.gpsTimeToTime(week, gms / 1000.0);
                            if (gpsDateTime != DateTime.MinValue)
                            {
                                result.GpsCalibrations.Add((msgTimeSec, gpsDateTime));
                            }
                        }
                    }
                }
            }
        }
        else if (typeName == "EV")
        {
            var idIdx = Array.FindIndex(cols, c => c.Equals("Id", StringComparison.OrdinalIgnoreCase));
            if (idIdx != -1 && timeIdx != -1)
            {
                if (idIdx + 1 < parts.Length && timeIdx + 1 < parts.Length)
                {
                    if (int.TryParse(parts[idIdx + 1], out var eventVal) &&
                        double.TryParse(parts[timeIdx + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var msgTime))
                    {
                        double msgTimeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;

                        // Ids are cast to byte for the enum lookup, as in the binary path; ids
                        // with no enum member become EVENT_<id>.
                        var evtName = Enum.IsDefined(typeof(DFLog.Log_Event), (byte)eventVal)
                            ? ((DFLog.Log_Event)(byte)eventVal).ToString()
                            : $"EVENT_{eventVal}";

                        result.Events.Add(new LogEventItem
                        {
                            OriginalTime = msgTimeSec,
                            Message = evtName,
                            IsError = false
                        });
                    }
                }
            }
        }
        else if (typeName == "ERR")
        {
            var subsysIdx = Array.FindIndex(cols, c => c.Equals("Subsys", StringComparison.OrdinalIgnoreCase));
            var eCodeIdx = Array.FindIndex(cols, c => c.Equals("ECode", StringComparison.OrdinalIgnoreCase));
            if (subsysIdx != -1 && eCodeIdx != -1 && timeIdx != -1)
            {
                if (subsysIdx + 1 < parts.Length && eCodeIdx + 1 < parts.Length && timeIdx + 1 < parts.Length)
                {
                    if (int.TryParse(parts[subsysIdx + 1], out var subsysVal) &&
                        int.TryParse(parts[eCodeIdx + 1], out var eCodeVal) &&
                        double.TryParse(parts[timeIdx + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var msgTime))
                    {
                        double msgTimeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;

                        var subsysName = Enum.IsDefined(typeof(DFLog.LogErrorSubsystem), (byte)subsysVal)
                            ? ((DFLog.LogErrorSubsystem)(byte)subsysVal).ToString()
                            : $"Subsys_{subsysVal}";
                        var eCodeName = Enum.IsDefined(typeof(DFLog.LogErrorCode), (byte)eCodeVal)
                            ? ((DFLog.LogErrorCode)(byte)eCodeVal).ToString()
                            : $"Code_{eCodeVal}";

                        var errName = $"{subsysName} - {eCodeName}";

                        result.Events.Add(new LogEventItem
                        {
                            OriginalTime = msgTimeSec,
                            Message = errName,
                            IsError = true
                        });
                    }
                }
            }
        }
        else if (typeName == "MSG")
        {
            var msgIdx = Array.FindIndex(cols, c => c.Equals("Message", StringComparison.OrdinalIgnoreCase) || c.Equals("Msg", StringComparison.OrdinalIgnoreCase));
            // The message column and the time column must both exist in this line's parts.
            if (msgIdx != -1 && msgIdx + 1 < parts.Length && timeIdx + 1 < parts.Length)
            {
                if (double.TryParse(parts[timeIdx + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var msgTime))
                {
                    double timeSec = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;
                    
                    // Message text is everything from the message column on, rejoined with commas,
                    // because the text may itself contain commas that split it across parts.
                    var msgText = string.Join(",", parts.Skip(msgIdx + 1)).Trim();
                    if (!string.IsNullOrWhiteSpace(msgText))
                    {
                        result.TextMessages.Add(new LogTextMessageItem
                        {
                            Time = timeSec,
                            Text = msgText
                        });
                    }
                }
            }
        }
        else if (typeName == "MODE")
        {
            var modeIdx = Array.FindIndex(cols, c => c.Equals("Mode", StringComparison.OrdinalIgnoreCase));
            var modeNumIdx = Array.FindIndex(cols, c => c.Equals("ModeNum", StringComparison.OrdinalIgnoreCase));
            if (timeIdx != -1 && timeIdx + 1 < parts.Length)
            {
                if (double.TryParse(parts[timeIdx + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var msgTime))
                {
                    double time = timeIdx == timeUsIdx ? msgTime / 1000000.0 : msgTime / 1000.0;
                    
                    var modeVal = string.Empty;
                    // The Mode value is trimmed here, since parts keep the spaces around each
                    // comma.
                    if (modeIdx != -1 && modeIdx + 1 < parts.Length)
                    {
                        modeVal = parts[modeIdx + 1].Trim();
                    }

                    // A blank or numeric Mode falls back to an integer ModeNum when that column
                    // exists and parses; an empty result adds no mode change.
                    if (string.IsNullOrWhiteSpace(modeVal) || double.TryParse(modeVal, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        if (modeNumIdx != -1 && modeNumIdx + 1 < parts.Length)
                        {
                            if (int.TryParse(parts[modeNumIdx + 1], out var modeNumVal))
                            {
                                modeVal = modeNumVal.ToString();
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(modeVal))
                    {
                        result.ModeChanges.Add(new LogModeChangeItem
                        {
                            OriginalTime = time,
                            Mode = modeVal
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps a numeric flight mode to its name for the given vehicle type; numbers missing from the
    /// table come back as their digits, e.g. 8 for Copter yields "8". The default table, used for
    /// "Unknown", holds a smaller set of names.
    /// </summary>
    public static string GetModeName(int modeNum, string vehicleType)
    {
        switch (vehicleType)
        {
            case "Copter":
                return modeNum switch
                {
                    0 => "STABILIZE",
                    1 => "ACRO",
                    2 => "ALT_HOLD",
                    3 => "AUTO",
                    4 => "GUIDED",
                    5 => "LOITER",
                    6 => "RTL",
                    7 => "CIRCLE",
                    9 => "LAND",
                    11 => "DRIFT",
                    13 => "SPORT",
                    14 => "FLIP",
                    15 => "AUTOTUNE",
                    16 => "POSHOLD",
                    17 => "BRAKE",
                    18 => "THROW",
                    19 => "AVOID_ADSB",
                    20 => "GUIDED_NOGPS",
                    21 => "SMART_RTL",
                    22 => "FLOWHOLD",
                    23 => "FOLLOW",
                    24 => "ZIGZAG",
                    25 => "SYSTEMID",
                    26 => "AUTOROTATE",
                    27 => "AUTO_RTL",
                    _ => modeNum.ToString()
                };
            case "Plane":
                return modeNum switch
                {
                    0 => "MANUAL",
                    1 => "CIRCLE",
                    2 => "STABILIZE",
                    3 => "TRAINING",
                    4 => "ACRO",
                    5 => "FLY_BY_WIRE_A",
                    6 => "FLY_BY_WIRE_B",
                    7 => "CRUISE",
                    8 => "AUTOTUNE",
                    10 => "AUTO",
                    11 => "RTL",
                    12 => "LOITER",
                    13 => "TAKEOFF",
                    14 => "AVOID_ADSB",
                    15 => "GUIDED",
                    16 => "INITIALISING",
                    17 => "QSTABILIZE",
                    18 => "QHOVER",
                    19 => "QLOITER",
                    20 => "QLAND",
                    21 => "QRTL",
                    22 => "QAUTOTUNE",
                    23 => "QACRO",
                    24 => "THERMAL",
                    _ => modeNum.ToString()
                };
            case "Rover":
                return modeNum switch
                {
                    0 => "MANUAL",
                    1 => "ACRO",
                    3 => "STEERING",
                    4 => "HOLD",
                    5 => "LOITER",
                    10 => "AUTO",
                    11 => "RTL",
                    12 => "SMART_RTL",
                    15 => "GUIDED",
                    16 => "INITIALISING",
                    _ => modeNum.ToString()
                };
            default:
                return modeNum switch
                {
                    0 => "STABILIZE",
                    1 => "ACRO",
                    2 => "ALT_HOLD",
                    3 => "AUTO",
                    4 => "GUIDED",
                    5 => "LOITER",
                    6 => "RTL",
                    9 => "LAND",
                    _ => modeNum.ToString()
                };
        }
    }

    /// <summary>
    /// Labels for GPS instances 0 and 1; other instances show only their number.
    /// </summary>
    private static readonly string[] s_gpsInstanceLabels = { "Base", "Rover" };

    /// <summary>
    /// Shown as the description of GPS status fields; the GPS time calibration above accepts values
    /// from 3 upward on this scale.
    /// </summary>
    private const string GpsStatusDescription =
        "0: NoGPS\n" +
        "1: NoFix\n" +
        "2: 2D Fix\n" +
        "3: 3D Fix\n" +
        "4: DGPS\n" +
        "5: RTK Float\n" +
        "6: RTK Fixed";

    /// <summary>
    /// Example: 0 gives 0-Base, 1 gives 1-Rover, 2 gives 2 and -1 gives -1.
    /// </summary>
    private static string GetGpsInstanceLabel(int instance)
    {
        if (instance >= 0 && instance < s_gpsInstanceLabels.Length)
            return $"{instance}-{s_gpsInstanceLabels[instance]}";
        return instance.ToString();
    }

    /// <summary>
    /// Only GPS instances get named labels; other types use the bare number, giving group names
    /// like GPS[1-Rover] or XYZ[2].
    /// </summary>
    private static string GetInstanceLabel(string type, int instance)
    {
        return type == "GPS" ? GetGpsInstanceLabel(instance) : instance.ToString();
    }

    /// <summary>
    /// Annotates GPS fields with descriptions for enum-valued fields (Status, Stat).
    /// </summary>
    private static void AnnotateGpsFields(string baseType, LogGroupData group)
    {
        // Matches any type name that starts with GPS, ignoring case, so names with a suffix are
        // annotated too; the binary path passes the FMT name and the text path the line's type.
        if (!baseType.StartsWith("GPS", StringComparison.OrdinalIgnoreCase)) return;
        foreach (var field in group.Fields)
        {
            if (field.Name.Equals("Status", StringComparison.OrdinalIgnoreCase) ||
                field.Name.Equals("Stat", StringComparison.OrdinalIgnoreCase))
            {
                field.Description = GpsStatusDescription;
            }
        }
    }
}
