using System;

namespace GcsX.Services;

public static class AppVersionInfo
{
    /// <summary>The ClickOnce deployment version; null when the app was not started by ClickOnce.</summary>
    public static string? PublishedVersion =>
        Environment.GetEnvironmentVariable("ClickOnce_CurrentVersion") is { Length: > 0 } version ? version : null;

    public static string AssemblyVersion =>
        typeof(AppVersionInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
