using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

namespace GcsX.Tests;

/// <summary>
/// Tests that dispatch to the session go in this collection: they run alone, since each dispatch resets Avalonia's UI
/// dispatcher, and a test on another thread would meanwhile take it over (or have its own timers run on it).
/// </summary>
[CollectionDefinition(HeadlessApp.Collection, DisableParallelization = true)]
public sealed class HeadlessCollection;

/// <summary>One headless Avalonia session for the whole test run (Avalonia can be set up only once per process).</summary>
public static class HeadlessApp
{
    public const string Collection = "Headless Avalonia";
    private static readonly object Gate = new();
    private static HeadlessUnitTestSession? _session;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<GcsX.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public static HeadlessUnitTestSession Session
    {
        get { lock (Gate) return _session ??= HeadlessUnitTestSession.StartNew(typeof(HeadlessApp)); }
    }

    // The program keeps its settings under ApplicationData, which follows XDG_CONFIG_HOME: keep them out of the user's home.
    [ModuleInitializer]
    internal static void UseTempConfigHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"gcsx-tests-{Guid.NewGuid():N}")).FullName);
}
