using GcsX.Services;
using GcsX.ViewModels;
using Xunit;
using static GcsX.Tests.StandInVehicle;

namespace GcsX.Tests;

public class SetupCardTests
{
    [Fact]
    public void HardwareId_DecodesBusAddressAndDeviceType()
    {
        // 590114 = 0x090122: SPI, bus 4, address 1, compass device type 9.
        var compass = HardwareIdRow.Decode("COMPASS_DEV_ID2", 590114);
        Assert.Equal(("SPI", 4, "0x01", "AK09916"), (compass.BusType, compass.Bus, compass.Address, compass.DevType));

        // The same device type number names a different part in another sensor family.
        Assert.Equal("BMI160", HardwareIdRow.Decode("INS_ACC_ID", 0x090122).DevType);
        Assert.Equal("SITL", HardwareIdRow.Decode("BARO1_DEVID", 65540).DevType);

        // On DroneCAN the address is the node id and the type the sensor index on it.
        var can = HardwareIdRow.Decode("COMPASS_DEV_ID", 97539);
        Assert.Equal(("DroneCAN", "0x7D", "DroneCAN sensor 1"), (can.BusType, can.Address, can.DevType));
    }

    [Fact]
    public void HardwareId_ScansDeviceIdParameters()
    {
        Assert.True(HardwareIdRow.IsDeviceIdParam("COMPASS_DEV_ID3"));
        // A priority list names device ids but holds none of its own.
        Assert.False(HardwareIdRow.IsDeviceIdParam("COMPASS_PRIO1_ID"));
    }

    [Fact]
    public async Task RadioCard_ShowsTheVehiclesRcMinTrimMax_AfterAnFtpParameterLoad()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            Assert.True(vm.UseMavLinkFtp);
            await Connect(vm, port);
            Assert.True(await Until(() => vm.IsParametersReady && vm.ParameterTree.Count > 0), vm.StatusText);

            // The stand-in vehicle's RC1_MIN/TRIM/MAX, read from its @PARAM/param.pck.
            var ch1 = vm.Setup.RadioChannels.First(c => c.ChannelIndex == 1);
            Assert.Equal((1101, 1501, 1901), ((int)ch1.MinVal, (int)ch1.TrimVal, (int)ch1.MaxVal));
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Failsafe_GcsLand_IsWrittenAsFsGcsEnable5()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            await Connect(vm, port);
            // Saves go through the parameter tree, which is built after the download.
            Assert.True(await Until(() => vm.IsParametersReady && vm.ParameterTree.Count > 0), vm.StatusText);

            // The GCS "Mode" list of the Failsafe card: its position is the value the save writes.
            vm.SelectSetupViewCommand.Execute("Failsafe");
            var card = vm.Setup.FailsafeCard;
            card.FsGcsEnable.Value = card.FsGcsEnableOptions.IndexOf("Enabled always Land");
            await card.WriteFailsafeCommand.ExecuteAsync(null);

            // ArduCopter's FS_GCS_ENABLE: 5 is Land (3 is SmartRTL or RTL).
            Assert.True(await Until(() => vm.Parameters.GetValueOrDefault("FS_GCS_ENABLE") == 5),
                $"vehicle holds FS_GCS_ENABLE = {vm.Parameters.GetValueOrDefault("FS_GCS_ENABLE")}");
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task MotorTest_StopDuringTestAll_SendsNoFurtherStart()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            // The card, made before the link comes up, lists its motors when the connection changes.
            // (Opening it through the setup menu would be saved as the last setup section, and the
            // next test's main window would start on it.)
            var card = vm.Setup.MotorTestCard;
            await Connect(vm, port);
            Assert.True(await Until(() => vm.IsConnected && vm.FlightMode != "—"), vm.StatusText);

            // Stop is pressed while Test All still has motors to start, 100 ms apart.
            Assert.True(await Until(() => card.Motors.Count > 0));
            var testAll = card.TestAllMotorsCommand.ExecuteAsync(null);
            await Task.Delay(50);
            card.StopAllMotorsCommand.Execute(null);
            await testAll;

            // A start sent after the stop would run its motor, armed, for the test's 2 s.
            await Task.Delay(1500);
            Assert.False(vm.IsArmed, card.TestStatusText);
            return 0;
        }, CancellationToken.None);
    }
}
