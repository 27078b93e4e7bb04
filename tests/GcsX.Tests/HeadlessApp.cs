using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

namespace GcsX.Tests;

/// <summary>
/// The one Avalonia headless session of the test process (Avalonia can be set up only once per process); tests run
/// their UI work on it through <c>HeadlessApp.Session.Dispatch</c>.
/// </summary>
public static class HeadlessApp
{
    private static readonly Lazy<HeadlessUnitTestSession> LazySession = new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessApp)));

    public static HeadlessUnitTestSession Session => LazySession.Value;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    // Per-user settings, tile cache and logs go to a folder of this test process, never to the user's own.
    [ModuleInitializer]
    internal static void UseTempUserFolders()
    {
        // The folders must exist: a missing one makes GetFolderPath answer "" and paths fall into the working folder.
        var home = Directory.CreateTempSubdirectory("gcsx-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, recursive: true); } catch (IOException) { } };
    }
}
