/*
 * Covers two alert helpers. LevelDebouncer accepts a new level only after it has held for a set
 * time, measured in the caller's millisecond timestamps. EscalationTracker reports changes to a
 * nonzero level.
 */
using Xunit;
using GcsX.Utils;

namespace GcsX.Tests;

public class AlertLevelTests
{
    [Fact]
    public void Debouncer_changes_level_only_after_it_held_for_the_hold_time()
    {
        var d = new LevelDebouncer(3000);
        Assert.Equal(0, d.Update(1, 0));
        // At 2999 ms the candidate level has held one millisecond short of the 3000 ms hold, so
        // Stable stays 0.
        Assert.Equal(0, d.Update(1, 2999));
        Assert.Equal(1, d.Update(1, 3000));
        Assert.Equal(1, d.Stable);

        // Going back down is held the same way.
        Assert.Equal(1, d.Update(0, 4000));
        // The drop to 0 first appears at 4000. It becomes stable at 7000, after 3000 ms.
        Assert.Equal(0, d.Update(0, 7000));
    }

    [Fact]
    public void Escalation_reports_each_new_alert_level_once_and_not_the_recovery()
    {
        var t = new EscalationTracker();
        Assert.False(t.Update(0));
        Assert.True(t.Update(1));
        Assert.False(t.Update(1));
        Assert.True(t.Update(2));
        // A move from 2 down to 1 still reports true, because 1 is a new nonzero level. Only the
        // drop to 0 is silent.
        Assert.True(t.Update(1));
        Assert.False(t.Update(0));
        Assert.Equal(0, t.Level);
        Assert.True(t.Update(2));

        t.Reset();
        Assert.Equal(0, t.Level);
        Assert.True(t.Update(2));
    }
}
