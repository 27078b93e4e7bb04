/*
 * Tests ConfigSafeBoot's crash-loop guard. Each start parses a sentinel text into a count of
 * earlier starts that did not complete. The count decides whether to quarantine the config, and
 * the start writes the count plus one back as the next sentinel. ChooseQuarantinePath picks a
 * backup name that does not collide with existing files, using a supplied existence check and a
 * clock value.
 */
using Xunit;
using GcsX.Services;

namespace GcsX.Tests;

public class ConfigSafeBootTests
{
    [Fact]
    public void Config_is_quarantined_only_after_three_starts_that_did_not_complete()
    {
        // Each start reads the sentinel left by the previous one and writes count + 1.
        string? sentinel = null;
        var decisions = new List<bool>();
        // Four simulated starts see failure counts 0, 1, 2 and 3, and only the fourth, at 3,
        // quarantines.
        for (int start = 0; start < 4; start++)
        {
            int failures = sentinel == null ? 0 : ConfigSafeBoot.ParseFailureCount(sentinel);
            decisions.Add(ConfigSafeBoot.ShouldQuarantine(failures));
            sentinel = ConfigSafeBoot.FormatSentinel(failures + 1);
        }
        Assert.Equal(new[] { false, false, false, true }, decisions);
    }

    [Fact]
    public void Sentinel_text_parses_to_a_failure_count()
    {
        Assert.Equal(2, ConfigSafeBoot.ParseFailureCount("2"));
        // The sentinel exists, so unreadable content still counts one failed start.
        Assert.Equal(1, ConfigSafeBoot.ParseFailureCount("garbage"));
    }

    [Fact]
    public void Quarantine_path_never_reuses_an_existing_file()
    {
        // A fixed clock value makes the timestamped fallback name predictable.
        var now = new DateTime(2024, 5, 6, 7, 8, 9);
        var taken = new HashSet<string>();
        // taken.Contains stands in for a file-existence check, so no real files are needed.
        var first = ConfigSafeBoot.ChooseQuarantinePath("cfg", taken.Contains, now);
        Assert.Equal(Path.Combine("cfg", "app_config.crash.bak"), first);

        taken.Add(first);
        var second = ConfigSafeBoot.ChooseQuarantinePath("cfg", taken.Contains, now);
        taken.Add(second);
        var third = ConfigSafeBoot.ChooseQuarantinePath("cfg", taken.Contains, now);

        Assert.Equal(3, new[] { first, second, third }.Distinct().Count());
        // Once the plain .crash.bak name is taken, the next name embeds the time as
        // yyyyMMdd-HHmmss.
        Assert.Contains("20240506-070809", second);
    }
}
