using System.Net;
using System.Net.Sockets;
using GcsX.Services;
using GcsX.ViewModels;
using MAVLink;
using Xunit;

namespace GcsX.Tests;

public class LogDownloaderTests
{
    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Fact]
    public async Task Lists_downloads_and_refills_a_block_the_link_lost()
    {
        // Two logs: a real DataFlash file and 1000 bytes counting 0..255 repeatedly, whose size is
        // not a multiple of 90.
        byte[][] logs = { File.ReadAllBytes(DataPath("flight.bin")), Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray() };
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _ = Task.Run(() => RunVehicle(listener, logs, cts.Token));

        var mav = new MavLinkService();
        mav.ConnectTcp("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        while (!mav.IsFromTargetAutopilot(1, 1)) await Task.Delay(50, cts.Token);
        // Downloads go to a fresh temporary folder, so earlier runs cannot leave matching files
        // behind.
        var vm = new LogDownloaderViewModel(mav) { DownloadDirectory = Directory.CreateTempSubdirectory().FullName };
        try
        {
            await vm.RequestLogListCommand.ExecuteAsync(null);
            Assert.Equal(new uint[] { (uint)logs[0].Length, 1000 }, vm.LogFiles.Select(f => f.Size));

            var files = await vm.DownloadAsync(vm.LogFiles.ToList());
            Assert.Equal(2, files.Count);
            // Byte-for-byte equality shows the dropped fourth block of the first log was requested
            // again and filled in.
            Assert.Equal(logs[0], File.ReadAllBytes(files[0]));
            Assert.Equal(logs[1], File.ReadAllBytes(files[1]));
            Assert.All(vm.LogFiles, f => Assert.True(f.IsDownloaded));
            // Progress must end at 100, with 1 as the allowed precision.
            Assert.Equal(100, vm.ProgressPercent, 1);
        }
        finally
        {
            // Cleanup runs before the link is closed, and cancelling plus stopping the listener
            // ends the vehicle loop.
            vm.Cleanup();
            mav.Disconnect();
            cts.Cancel();
            listener.Stop();
        }
    }

    /// <summary>
    /// A vehicle on loopback: heartbeats, answers the log list and serves LOG_DATA in 90-byte
    /// blocks, leaving out the fourth block of the first log the first time it is asked for.
    /// </summary>
    private static void RunVehicle(TcpListener listener, byte[][] logs, CancellationToken ct)
    {
        using var client = listener.AcceptTcpClient();
        var stream = client.GetStream();
        var writer = new MavlinkParse();
        var reader = new MavlinkParse();
        int seq = 0;
        bool dropped = false;
        // The sequence number grows by one per packet, under the same lock as the write, so
        // numbers stay in send order.
        void Send(MAVLINK_MSG_ID id, object msg)
        {
            // The heartbeat timer sends from its own thread.
            lock (writer) stream.Write(writer.GenerateMAVLinkPacket20(id, msg, false, 1, 1, seq++));
        }
        // Heartbeats start at once and repeat every 200 ms; write errors after the link closes are
        // swallowed.
        using var heartbeat = new Timer(_ =>
        {
            try { Send(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t { type = (byte)MAV_TYPE.QUADROTOR, autopilot = (byte)MAV_AUTOPILOT.ARDUPILOTMEGA, mavlink_version = 3 }); }
            catch { }
        }, null, 0, 200);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ReadPacket blocks on the stream, so the token is checked only between packets;
                // closing the stream ends the loop through the exceptions caught below.
                var msg = reader.ReadPacket(stream);
                if (msg?.data is mavlink_log_request_list_t)
                {
                    for (ushort id = 1; id <= logs.Length; id++)
                        Send(MAVLINK_MSG_ID.LOG_ENTRY, new mavlink_log_entry_t { id = id, num_logs = 2, last_log_num = 2, size = (uint)logs[id - 1].Length, time_utc = 1_700_000_000 });
                }
                else if (msg?.data is mavlink_log_request_data_t req)
                {
                    var log = logs[req.id - 1];
                    // Worked example for the 1000-byte log: a request at offset 900 for 200 bytes
                    // ends at 1000, giving a 90-byte block at 900 and a 10-byte block at 990.
                    long end = Math.Min(log.Length, (long)req.ofs + req.count);
                    for (long ofs = req.ofs; ofs < end; ofs += 90)
                    {
                        // Offset 270 is the fourth 90-byte block (0, 90, 180, 270); it is skipped
                        // once for log 1 only, so the downloader must ask again.
                        if (req.id == 1 && ofs == 270 && !dropped) { dropped = true; continue; }
                        // The data array is always 90 bytes, and count says how many of them hold
                        // log bytes.
                        var chunk = new byte[90];
                        int count = (int)Math.Min(90, end - ofs);
                        Array.Copy(log, ofs, chunk, 0, count);
                        Send(MAVLINK_MSG_ID.LOG_DATA, new mavlink_log_data_t { id = req.id, ofs = (uint)ofs, count = (byte)count, data = chunk });
                    }
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
}
