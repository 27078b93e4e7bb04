namespace GcsX.Models;

/// <summary>
/// Snapshot of all decoded ArduPilot telemetry (HEARTBEAT + VFR_HUD + ATTITUDE + SYS_STATUS).
/// </summary>
public struct TelemetryData
{
    /// <summary>
    /// An explicit parameterless constructor is needed so the property initializers run on new
    /// TelemetryData(); default(TelemetryData) skips them and leaves FlightMode null and the -1
    /// sentinels at 0.
    /// </summary>
    public TelemetryData()
    {
    }

    /// <summary>
    /// Placeholder shown until a HEARTBEAT supplies a mode name.
    /// </summary>
    public string FlightMode { get; set; } = "—";
    public double RollDeg { get; set; }
    public double PitchDeg { get; set; }
    public double YawDeg { get; set; }
    public double Voltage { get; set; }
    public double Voltage2 { get; set; }
    public double Current { get; set; }
    public double Current2 { get; set; }
    /// <summary>
    /// Zero is a real reading, so unknown needs a value outside 0–100; check for -1 before showing
    /// a percentage.
    /// </summary>
    public int BatteryRemainingPct { get; set; } = -1;   // -1 = unknown
    public double AltitudeM { get; set; }
    /// <summary>
    /// Each Has* flag is set only once its message has been decoded; until then the fields in that
    /// group keep their defaults and should not be shown as readings.
    /// </summary>
    public bool HasGpsRaw { get; set; }
    public int Gps1FixType { get; set; }
    public int Gps1Satellites { get; set; }
    public int Gps2FixType { get; set; }
    public int Gps2Satellites { get; set; }
    public double Airspeed { get; set; }
    public double Groundspeed { get; set; }
    public double ClimbRate { get; set; }
    /// <summary>
    /// Stored in degrees after dividing the 1e7 integer, e.g. 473977419 becomes 47.3977419.
    /// </summary>
    public double Latitude { get; set; }   // decoded from compact 1e7
    public double Longitude { get; set; }   // decoded from compact 1e7
    public bool Armed { get; set; }
    public byte SystemStatus { get; set; }   // MAV_STATE enum
    /// <summary>
    /// Public fields rather than properties, so callers can mutate the channel values in place;
    /// through a property getter a struct copy would be changed instead.
    /// </summary>
    public Us16 RcChannels = default; // CHAN1-4 µs
    public Us16 ServoOutputs = default; // CHAN1-4 µs
    /// <summary>
    /// -1 marks no mission item reported, because sequence 0 is a valid first item.
    /// </summary>
    public int MissionCurrentSeq { get; set; } = -1;      // -1 = unknown
    public bool HasEkfStatus { get; set; }

    // EKF accuracy (from MAVLINK_MSG_ID_EKF_STATUS_REPORT, high-latency encoding)
    // velocity_variance, pos_horiz, pos_vert, compass, terrain are b3.3 floats (0–16)
    public double EkfVelocityVariance { get; set; }   // lower = better velocity estimate
    /// <summary>
    /// Variances are in the 0–16 range, so a display scale has to cover that span and not 0–1.
    /// </summary>
    public double EkfPosHorizVariance { get; set; }   // lower = better horizontal position
    public double EkfPosVertVariance { get; set; }   // lower = better vertical position (baro/GPS)
    public double EkfCompassVariance { get; set; }   // lower = more confident heading
    public double EkfTerrainAltVariance { get; set; }   // lower = better terrain-relative alt (0 if unused)
    public ushort EkfFlags { get; set; }              // ESTIMATOR_STATUS_FLAGS bitmask

    // Vibration (MAVLINK_MSG_ID_VIBRATION)
    public bool HasVibration { get; set; }
    public double VibrationX { get; set; }
    public double VibrationY { get; set; }
    public double VibrationZ { get; set; }
    public uint Clipping0 { get; set; }   // IMU 1 clipping count
    public uint Clipping1 { get; set; }   // IMU 2 clipping count
    public uint Clipping2 { get; set; }   // IMU 3 clipping count

    // SYS_STATUS – sensor health, CPU load, comm errors (GCS_SysStatus.cpp)
    public bool HasSysStatus { get; set; }
    public uint SensorsPresent { get; set; }   // sensors physically detected
    public uint SensorsEnabled { get; set; }   // sensors currently running
    public uint SensorsHealth { get; set; }   // running sensors with valid data
    public double SystemLoadPct { get; set; }   // CPU0 load 0–100 %
    public double DropRateCommPct { get; set; }   // GCS link drop rate 0–100 %
    public ushort ErrorsComm { get; set; }    // comm errors since boot

    // RADIO_STATUS – RF link quality from flight controller
    public bool HasRadioStatus { get; set; }
    public byte RadioRssi { get; set; }       // local RF signal strength 0–255
    public byte RadioRemRssi { get; set; }    // remote (ground) RF signal strength 0–255
    public byte RadioNoise { get; set; }      // local background noise 0–255
    public byte RadioRemNoise { get; set; }   // remote background noise 0–255
    public byte RadioTxBuf { get; set; }      // % full TX buffer 0–100
    public ushort RadioRxErrors { get; set; }  // rx packet count with errors
    public ushort RadioFixed { get; set; }     // error-corrected packets

    // BATTERY_STATUS – detailed battery health
    public bool HasBatteryStatus { get; set; }
    public int BatteryConsumedMah { get; set; } = -1; // accumulated mAh used (-1 = unknown)
    public int BatteryTimeRemainingSec { get; set; } = -1; // model-estimated sec remaining (-1 = unknown)
    /// <summary>
    /// NaN marks unknown because 0 °C is a valid temperature; compare with double.IsNaN, since NaN
    /// == NaN is false.
    /// </summary>
    public double BatteryTemperatureC { get; set; } = double.NaN; // celsius (NaN = unknown)
}
