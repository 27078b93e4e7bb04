/*
 * Recognizes device-ID parameter names and splits each 32-bit ID into labelled fields for the
 * hardware ID grid. A caller filters names with IsDeviceIdParam, then Decode masks out the four
 * fields, names the bus type by indexing an array with its number, and names the device type from
 * one of three lookup tables picked by the parameter's name. Values no table knows show as numbers
 * instead of failing, and bits above 23 are ignored.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GcsX.ViewModels
{
    /// <summary>One decoded device ID, as the hardware ID grid shows it.</summary>
    public sealed record HardwareIdRow(string ParamName, uint DevID, string BusType, int Bus, string Address, string DevType)
    {
        /// <summary>
        /// Anchored to the whole name and case-sensitive; matches names such as COMPASS_DEV_ID2,
        /// BARO1_DEVID, ARSPD_DEVID and INS_GYR3_ID.
        /// </summary>
        private static readonly Regex DeviceIdName =
            new(@"^(?:[A-Z0-9_]*_DEV_?ID\d*|INS_(?:ACC|GYR)\d*_ID)$", RegexOptions.CultureInvariant);

        public static bool IsDeviceIdParam(string name) => DeviceIdName.IsMatch(name);

        /// <summary>
        /// ArduPilot device ID layout: bits 0-2 bus type, 3-7 bus number, 8-15 address on the bus,
        /// 16-23 device type. The device type is named from the sensor family the parameter belongs
        /// to; on DroneCAN it is the sensor index on the node and the address is the node id.
        /// </summary>
        public static HardwareIdRow Decode(string paramName, uint devId)
        {
            // Worked example for a COMPASS parameter: 0x0D1E19 gives bus type 1 (I2C), bus 3,
            // address 0x1E and device type 0x0D (QMC5883L).
            uint busType = devId & 0x7;
            // Five bits, so the bus is 0..31 and the later cast to int cannot overflow.
            uint bus = (devId >> 3) & 0x1F;
            uint address = (devId >> 8) & 0xFF;
            uint devType = (devId >> 16) & 0xFF;

            // The bus type is three bits (0..7), so only 7 falls past the array and shows as
            // UNKNOWN(7).
            string busTypeName = busType < BusTypes.Length ? BusTypes[busType] : $"UNKNOWN({busType})";
            string devTypeName;
            if (busType == 3)
                devTypeName = $"DroneCAN sensor {devType}";
            else
            {
                // The checks run in order, so a COMPASS name never reaches the BARO test; other
                // families (ARSPD, for one) get no table.
                var table = paramName.StartsWith("COMPASS", StringComparison.Ordinal) ? CompassTypes
                    : paramName.StartsWith("INS_", StringComparison.Ordinal) ? ImuTypes
                    : paramName.Contains("BARO", StringComparison.Ordinal) ? BaroTypes
                    : null;
                // With no table or an unlisted number the type shows as two hex digits, for
                // example 0x0D.
                devTypeName = table != null && table.TryGetValue(devType, out var name) ? name : $"0x{devType:X2}";
            }

            return new HardwareIdRow(paramName, devId, busTypeName, (int)bus, $"0x{address:X2}", devTypeName);
        }

        /// <summary>
        /// Indexed by the bus-type number, so the order of the entries matters.
        /// </summary>
        private static readonly string[] BusTypes = { "UNKNOWN", "I2C", "SPI", "DroneCAN", "SITL", "MSP", "SERIAL" };

        // Device type numbers as the autopilot's sensor drivers assign them.
        private static readonly Dictionary<uint, string> CompassTypes = new()
        {
            [0x01] = "HMC5883_OLD", [0x02] = "LSM303D", [0x04] = "AK8963", [0x05] = "BMM150", [0x06] = "LSM9DS1",
            [0x07] = "HMC5883", [0x08] = "LIS3MDL", [0x09] = "AK09916", [0x0A] = "IST8310", [0x0B] = "ICM20948",
            [0x0C] = "MMC3416", [0x0D] = "QMC5883L", [0x0E] = "MAG3110", [0x0F] = "SITL", [0x10] = "IST8308",
            [0x11] = "RM3100", [0x12] = "RM3100_2", [0x13] = "MMC5983", [0x14] = "AK09918", [0x15] = "AK09915",
            [0x16] = "QMC5883P", [0x17] = "BMM350",
        };

        /// <summary>
        /// Both INS_ACC and INS_GYR parameters look up this one table.
        /// </summary>
        private static readonly Dictionary<uint, string> ImuTypes = new()
        {
            [0x09] = "BMI160", [0x10] = "L3G4200D", [0x11] = "ACC_LSM303D", [0x12] = "ACC_BMA180", [0x13] = "ACC_MPU6000",
            [0x16] = "ACC_MPU9250", [0x17] = "ACC_IIS328DQ", [0x18] = "ACC_LSM9DS1", [0x21] = "GYR_MPU6000",
            [0x22] = "GYR_L3GD20", [0x24] = "GYR_MPU9250", [0x25] = "GYR_I3G4250D", [0x26] = "GYR_LSM9DS1",
            [0x27] = "ICM20789", [0x28] = "ICM20689", [0x29] = "BMI055", [0x2A] = "SITL", [0x2B] = "BMI088",
            [0x2C] = "ICM20948", [0x2D] = "ICM20648", [0x2E] = "ICM20649", [0x2F] = "ICM20602", [0x30] = "ICM20601",
            [0x31] = "ADIS1647x", [0x32] = "SERIAL", [0x33] = "ICM40609", [0x34] = "ICM42688", [0x35] = "ICM42605",
            [0x36] = "ICM40605", [0x37] = "IIM42652", [0x38] = "BMI270", [0x39] = "BMI085", [0x3A] = "ICM42670",
        };

        private static readonly Dictionary<uint, string> BaroTypes = new()
        {
            [0x01] = "SITL", [0x02] = "BMP085", [0x03] = "BMP280", [0x04] = "BMP388", [0x05] = "DPS280",
            [0x06] = "DPS310", [0x07] = "FBM320", [0x08] = "ICM20789", [0x09] = "KELLERLD", [0x0A] = "LPS2XH",
            [0x0B] = "MS5611", [0x0C] = "SPL06", [0x0D] = "DroneCAN", [0x0E] = "MSP", [0x0F] = "ICP101XX",
        };
    }
}
