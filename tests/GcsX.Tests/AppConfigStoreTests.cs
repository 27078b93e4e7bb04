/*
 * Tests AppConfigStore against a real JSON file in a per-test temporary directory. Update is a
 * read-modify-write: it loads the existing config, applies the caller's mutation and saves. A
 * second Update must therefore keep the first one's values. TryRead separates three cases: a
 * missing file (no config, no fault), a readable file, and a corrupt file (a fault). A corrupt
 * file makes Update report through its error callback and leave the file untouched.
 */
using Xunit;
using GcsX.Models;
using GcsX.Services;

namespace GcsX.Tests;

public sealed class AppConfigStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gcsx-config-").FullName;
    private string ConfigPath => Path.Combine(_dir, "app_config.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Update_then_TryRead_round_trips_and_keeps_earlier_changes()
    {
        // The third argument is the fault callback. Failing inside it asserts that no read error
        // was reported while the file is valid.
        Assert.True(AppConfigStore.Update(ConfigPath, c =>
        {
            c.TcpHost = "10.1.2.3";
            c.TcpPort = 5760;
            c.RecentTcpConnections = new() { "10.1.2.3:5760" };
            c.RtspSessions = new() { new RtspSessionConfig { Id = "cam1", X = 40, Width = 320 } };
        }, _ => Assert.Fail("file is readable")));
        // A second writer changes one value; the first writer's values survive.
        Assert.True(AppConfigStore.Update(ConfigPath, c => c.LogAnalysisWidth = 900, _ => Assert.Fail("file is readable")));

        Assert.True(AppConfigStore.TryRead(ConfigPath, out var config, out var fault));
        Assert.Null(fault);
        Assert.Equal("10.1.2.3", config!.TcpHost);
        Assert.Equal(5760, config.TcpPort);
        Assert.Equal(new[] { "10.1.2.3:5760" }, config.RecentTcpConnections);
        Assert.Equal(320, config.RtspSessions!.Single().Width);
        Assert.Equal(900, config.LogAnalysisWidth);
        // After both updates, the directory holds only the config file, with no extra files next
        // to it.
        Assert.Equal(new[] { "app_config.json" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Fact]
    public void Missing_file_reads_as_no_config_without_fault()
    {
        Assert.False(AppConfigStore.TryRead(ConfigPath, out var config, out var fault));
        Assert.Null(config);
        Assert.Null(fault);
    }

    [Fact]
    public void Unreadable_file_reports_fault_and_is_never_overwritten()
    {
        // The file holds truncated JSON, so reading it must fail as a parse fault rather than as a
        // missing file.
        File.WriteAllText(ConfigPath, "{ \"TcpHost\": ");

        Assert.False(AppConfigStore.TryRead(ConfigPath, out var config, out var fault));
        Assert.Null(config);
        Assert.NotNull(fault);

        Exception? reported = null;
        Assert.False(AppConfigStore.Update(ConfigPath, c => c.TcpHost = "x", ex => reported = ex));
        Assert.NotNull(reported);
        // The refused Update leaves the bytes on disk exactly as they were, so the broken config
        // is never replaced by one built from defaults.
        Assert.Equal("{ \"TcpHost\": ", File.ReadAllText(ConfigPath));
    }
}
