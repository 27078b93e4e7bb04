/*
 * Tests replay of recorded telemetry. TlogPlayer loads a tlog, reports its frame count, duration
 * and start time, and hands restored state to a callback that collects each message.
 * DataFlashReplaySource plays a parsed DataFlash log until it stops at its end.
 */
using GcsX.Services;
using GcsX.Utils;
using MAVLink;
using Xunit;

namespace GcsX.Tests;

public class TlogReplayTests
{
    /// <summary>
    /// Test logs are read from the Data folder beside the test assembly.
    /// </summary>
    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Fact]
    public void Load_ReadsEachGoodFrameAndSkipsTheBadCrc()
    {
        var seen = new List<MAVLinkMessage>();
        // Each message the player hands on goes to seen.Add, so seen keeps the order in which they
        // were sent.
        using var player = new TlogPlayer(seen.Add);
        player.Load(DataPath("sample.tlog"));

        Assert.Equal(5, player.PacketCount);
        Assert.Equal(0.5, player.DurationSeconds, 3);
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), player.StartTimeUtc);

        // Restoring the state at the end hands on the last frame of each kind, in file order.
        player.ApplyStateAt(player.DurationSeconds, rebuildHistory: false);
        var hb = Assert.IsType<mavlink_heartbeat_t>(seen[0].data);
        Assert.Equal(5u, hb.custom_mode);
        // 129 is 128 + 1, the safety-armed flag plus the custom-mode-enabled flag.
        Assert.Equal(129, hb.base_mode);
        var att = Assert.IsType<mavlink_attitude_t>(seen[1].data);
        Assert.Equal(-0.2f, att.pitch, 5);
        Assert.Equal(0f, att.yawspeed);
        var pos = Assert.IsType<mavlink_global_position_int_t>(seen[2].data);
        Assert.Equal(375665000, pos.lat);
        Assert.Equal(15000, pos.relative_alt);
        var hud = Assert.IsType<mavlink_vfr_hud_t>(seen[3].data);
        Assert.Equal(4.25f, hud.groundspeed);
        var param = Assert.IsType<mavlink_param_value_t>(seen[4].data);
        // param_id is a fixed-size byte field padded with zero bytes, hence the trim.
        Assert.Equal("FRAME_CLASS", System.Text.Encoding.ASCII.GetString(param.param_id).TrimEnd('\0'));
        Assert.Equal(1f, param.param_value);
        Assert.Equal(5, seen.Count);
    }

    [Fact]
    public void ApplyStateAt_BeforeAKindStartsLeavesItOut()
    {
        var seen = new List<MAVLinkMessage>();
        using var player = new TlogPlayer(seen.Add);
        player.Load(DataPath("sample.tlog"));
        // At 0.15 s only message ids 0 (HEARTBEAT) and 30 (ATTITUDE) have appeared; the later
        // kinds are left out.
        player.ApplyStateAt(0.15, rebuildHistory: false);
        Assert.Equal(new uint[] { 0, 30 }, seen.Select(m => m.msgid).ToArray());
    }

    [Fact]
    public void DataFlashReplay_PlayedToItsEnd_SendsTheLogsLastRows()
    {
        var seen = new List<MAVLinkMessage>();
        // The callback and the check below can run on different threads, so both take the lock on
        // seen.
        using var source = DataFlashReplaySource.TryCreate(LogParser.ParseLogFile(DataPath("flight.bin")), m => { lock (seen) seen.Add(m); })!;
        // At 32 times speed the 31 s log plays in about 0.97 s, well inside the 10 s wait.
        source.Speed = 32;
        source.Play();

        // flight.bin ends with the DISARMED event at 31 s, the last row of the log: once playback has stopped at
        // the end, the last heartbeat sent shows the vehicle disarmed (the one before, at 15 s, is armed).
        bool DisarmedAtTheEnd()
        {
            lock (seen)
                return !source.IsPlaying && seen.Last(m => m.data is mavlink_heartbeat_t).data is mavlink_heartbeat_t hb
                    && (hb.base_mode & (byte)MAV_MODE_FLAG.MAV_MODE_FLAG_SAFETY_ARMED) == 0;
        }
        Assert.True(SpinWait.SpinUntil(DisarmedAtTheEnd, TimeSpan.FromSeconds(10)));
        // Playback that ran to its end leaves its position equal to the duration.
        Assert.Equal(source.DurationSeconds, source.PositionSeconds);
    }
}
