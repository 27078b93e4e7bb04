using GcsX.Services;
using GcsX.ViewModels;
using Xunit;
using static GcsX.Tests.StandInVehicle;

namespace GcsX.Tests;

/// <summary>
/// The core vehicle jobs run through the commands the views bind, against the stand-in vehicle: a
/// mission written and read back, a parameter written from the grid's Write button, arming and a
/// mode change followed by the heartbeat.
/// </summary>
public sealed class VehicleJobsTests
{
    [Fact]
    public async Task Mission_parameter_arm_and_mode_jobs_reach_the_vehicle()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            await Connect(vm, port);
            Assert.True(await Until(() => vm.IsConnected && vm.FlightMode != "—"), vm.StatusText);

            // Plan view: Add ×3 (from the vehicle's position, as Add starts there), Write to vehicle, Clear, Read from vehicle.
            Assert.True(await Until(() => vm.DroneLatitude != 0 && vm.DroneLongitude != 0));
            for (int i = 0; i < 3; i++) vm.Plan.AddWaypointCommand.Execute(null);
            var written = vm.Plan.Waypoints.Select(w => (w.Command, w.Latitude, w.Longitude, w.Altitude)).ToList();
            await vm.Plan.UploadMissionCommand.ExecuteAsync(null);
            Assert.StartsWith("임무 업로드 성공", vm.PlanStatusText);
            vm.Plan.ClearWaypointsCommand.Execute(null);
            Assert.Empty(vm.Plan.Waypoints);
            await vm.Plan.DownloadMissionCommand.ExecuteAsync(null);
            var read = vm.Plan.Waypoints.Select(w => (w.Command, w.Latitude, w.Longitude, w.Altitude)).ToList();
            Assert.Equal(3, read.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(written[i].Command, read[i].Command);
                Assert.Equal(written[i].Latitude, read[i].Latitude, 6);
                Assert.Equal(written[i].Longitude, read[i].Longitude, 6);
                Assert.Equal(written[i].Altitude, read[i].Altitude, 2);
            }

            // Parameter grid: select the row, edit the value box, press Write; the vehicle echoes the new value and Parameters holds it.
            Assert.True(await Until(() => vm.IsParametersReady), vm.StatusText);
            static IEnumerable<ParameterTreeNodeViewModel> All(IEnumerable<ParameterTreeNodeViewModel> nodes)
                => nodes.SelectMany(n => All(n.Children).Prepend(n));
            float? echoed = null;
            vm.MavLinkService.ParameterReceived += (name, value, _, _) => { if (name == "WPNAV_SPEED") echoed = value; };
            vm.SelectedGridItem = All(vm.ParameterTree).First(n => n.IsParameter && n.FullPath == "WPNAV_SPEED");
            Assert.True(vm.IsWriteSelectedEnabled);
            vm.SelectedParamValueText = 1234.5f.ToString(System.Globalization.CultureInfo.CurrentCulture);
            vm.WriteSelectedParameterCommand.Execute(null);
            Assert.True(await Until(() => echoed == 1234.5f), $"vehicle reports WPNAV_SPEED = {echoed}");
            Assert.True(await Until(() => vm.Parameters.GetValueOrDefault("WPNAV_SPEED") == 1234.5f));

            // Vehicle menu Arm, then a mode from the map's Change Mode menu; the heartbeat follows.
            Assert.False(vm.IsArmed);
            vm.ArmVehicleCommand.Execute(null);
            Assert.True(await Until(() => vm.IsArmed), vm.StatusText);
            vm.SetFlightModeCommand.Execute("LOITER");
            Assert.True(await Until(() => string.Equals(vm.FlightMode, "LOITER", StringComparison.OrdinalIgnoreCase)), vm.FlightMode);
            vm.DisarmVehicleCommand.Execute(null);
            Assert.True(await Until(() => !vm.IsArmed), vm.StatusText);
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Releasing_an_RC_override_hands_channels_9_to_18_back_at_once()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            await Connect(vm, port);
            Assert.True(await Until(() => vm.IsConnected && vm.FlightMode != "—"), vm.StatusText);
            ushort chan9 = 0;
            vm.MavLinkService.PacketReceived += p => { if (p.data is MAVLink.mavlink_rc_channels_t rc) chan9 = rc.chan9_raw; };

            var channels = new ushort[18];
            channels[8] = 1900;
            vm.MavLinkService.SendRcChannelsOverride(channels);
            Assert.True(await Until(() => chan9 == 1900), $"channel 9 reads {chan9}");

            // Without a release the vehicle would hold the override for RC_OVERRIDE_TIME (3 s).
            var released = System.Diagnostics.Stopwatch.StartNew();
            vm.MavLinkService.ReleaseRcOverride();
            Assert.True(await Until(() => chan9 == 1500), $"channel 9 reads {chan9}");
            Assert.True(released.Elapsed < TimeSpan.FromSeconds(2), $"released after {released.Elapsed}");
            return 0;
        }, CancellationToken.None);
    }
}
