using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using GcsX.Services;

namespace GcsX.Utils;

/// <summary>
/// Start-up profile: each Mark records the time since the process started, and Write saves all
/// marks so far to settings/startup_timeline.txt (replacing the previous file, so it can be called
/// again later to add late marks).
/// </summary>
public static class StartupTimeline
{
    private static readonly DateTime ProcessStart = Process.GetCurrentProcess().StartTime;
    private static readonly List<(double Ms, string Label)> Marks = new();

    public static void Mark(string label)
    {
        double ms = (DateTime.Now - ProcessStart).TotalMilliseconds;
        lock (Marks) Marks.Add((ms, label));
    }

    public static void Write()
    {
        var text = new StringBuilder();
        lock (Marks)
        {
            double previous = 0;
            foreach (var (ms, label) in Marks)
            {
                text.AppendLine($"{ms,8:F0} ms  (+{ms - previous,6:F0})  {label}");
                previous = ms;
            }
        }
        try
        {
            File.WriteAllText(Path.Combine(AppConfigStore.SettingsDirectory, "startup_timeline.txt"), text.ToString());
        }
        catch (Exception)
        {
            // The timeline is diagnostic only; a failed write must not disturb start-up.
        }
    }
}
