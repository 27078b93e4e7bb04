using GcsX.ViewModels;
using Xunit;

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

    [Theory]
    [InlineData("COMPASS_DEV_ID", true)]
    [InlineData("COMPASS_DEV_ID3", true)]
    [InlineData("BARO2_DEVID", true)]
    [InlineData("INS_GYR2_ID", true)]
    [InlineData("COMPASS_PRIO1_ID", false)]
    [InlineData("COMPASS_USE", false)]
    public void HardwareId_ScansDeviceIdParameters(string name, bool isDeviceId)
        => Assert.Equal(isDeviceId, HardwareIdRow.IsDeviceIdParam(name));
}
