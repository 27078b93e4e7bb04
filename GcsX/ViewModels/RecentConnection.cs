using System;
using System.Collections.Generic;
using System.Globalization;

namespace GcsX.ViewModels;

/// <summary>A network endpoint from the recent TCP/UDP connection history.</summary>
public sealed record RecentConnection(string Host, int Port)
{
    public override string ToString() => $"{Host}:{Port}";
}

/// <summary>
/// The stored recent-connection history: "host:port" strings, newest first, no duplicates.
/// </summary>
public static class RecentConnectionList
{
    public const int MaxEntries = 10;

    public static IEnumerable<RecentConnection> Parse(List<string> entries)
    {
        foreach (var entry in entries)
        {
            if (TryParse(entry, out var connection))
                yield return connection;
        }
    }

    /// <summary>Returns a new list with host:port first and any older copy of it removed.</summary>
    public static List<string> Promote(List<string> entries, string host, int port)
    {
        var promoted = new List<string>(entries.Count + 1);
        if (TryParse($"{host}:{port}", out var connection))
            promoted.Add(connection.ToString());
        promoted.AddRange(entries);
        return Normalize(promoted);
    }

    /// <summary>
    /// Drops malformed entries and later duplicates (host compared without case), trims the
    /// text and keeps at most MaxEntries. A null list gives an empty one.
    /// </summary>
    public static List<string> Normalize(List<string>? entries)
    {
        var result = new List<string>();
        if (entries == null) return result;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            if (result.Count >= MaxEntries) break;
            if (TryParse(entry, out var connection) && seen.Add(connection.ToString()))
                result.Add(connection.ToString());
        }
        return result;
    }

    private static bool TryParse(string? entry, out RecentConnection connection)
    {
        connection = null!;
        if (string.IsNullOrWhiteSpace(entry)) return false;
        var text = entry.Trim();
        int colon = text.LastIndexOf(':');
        if (colon <= 0) return false;
        var host = text[..colon].Trim();
        if (host.Length == 0
            || !int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port < 1 || port > 65535)
            return false;
        connection = new RecentConnection(host, port);
        return true;
    }
}
