/*
 * Keeps the scrub state of log analysis as bindable properties: numeric attitude, HUD and RC stick
 * values beside preformatted text fields. Each [ObservableProperty] field yields a generated
 * public property that raises change notification when set, so a bound view refreshes on
 * assignment. LogParametersViewModel adds only a status text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels;

/// <summary>
/// Log analysis ViewModel for scrubbing and visualization of flight logs.
/// </summary>
public partial class LogAnalysisViewModel : ObservableObject
{
    // ──────────────────────────────────────────────────────────
    //  Observable Properties
    // ──────────────────────────────────────────────────────────

    [ObservableProperty] private string _outputText = "";
    [ObservableProperty] private bool _hasFlightPath;

    // Scrub state
    [ObservableProperty] private bool _hasScrubState;
    /// <summary>
    /// Numeric roll, pitch and yaw are separate from the ScrubAttitude text fields below; setting
    /// one does not update the other.
    /// </summary>
    [ObservableProperty] private double _scrubRoll;
    [ObservableProperty] private double _scrubPitch;
    [ObservableProperty] private double _scrubYaw;
    [ObservableProperty] private double _scrubHudAltitude;
    [ObservableProperty] private double _scrubHudAirspeed;
    [ObservableProperty] private double _scrubHudGroundspeed;
    [ObservableProperty] private double _scrubHudClimbRate;
    /// <summary>
    /// Text fields start as empty strings rather than null, so bindings show blank text before the
    /// first scrub.
    /// </summary>
    [ObservableProperty] private string _scrubClock = "";
    [ObservableProperty] private string _scrubMode = "";
    [ObservableProperty] private string _scrubArmed = "";
    /// <summary>
    /// Held as an ARGB hex string rather than a brush.
    /// </summary>
    [ObservableProperty] private string _scrubArmedColor = "#FFD23C45";
    [ObservableProperty] private string _scrubAltitude = "";
    [ObservableProperty] private string _scrubGroundspeed = "";
    [ObservableProperty] private string _scrubAirspeed = "";
    [ObservableProperty] private string _scrubClimb = "";
    [ObservableProperty] private string _scrubVibe = "";
    [ObservableProperty] private string _scrubAttitudeRoll = "";
    [ObservableProperty] private string _scrubAttitudePitch = "";
    [ObservableProperty] private string _scrubAttitudeYaw = "";
    [ObservableProperty] private string _scrubSats = "";
    [ObservableProperty] private string _scrubGpsFix = "";
    [ObservableProperty] private string _scrubVoltage = "";
    [ObservableProperty] private string _scrubCurrent = "";
    [ObservableProperty] private string _scrubPosition = "";
    [ObservableProperty] private double _scrubRcRoll;
    [ObservableProperty] private double _scrubRcPitch;
    [ObservableProperty] private double _scrubRcThrottle;
    [ObservableProperty] private double _scrubRcYaw;

    /// <summary>
    /// One collection instance lives for the whole object; add or clear items in place so bindings
    /// keep seeing changes. LogScrubMessage does not notify, so editing an item's Time or Text
    /// won't refresh the view.
    /// </summary>
    public ObservableCollection<LogScrubMessage> ScrubMessages { get; } = [];
}

/// <summary>
/// Parameters ViewModel — used for parameter management in log analysis.
/// </summary>
public partial class LogParametersViewModel : ObservableObject
{
    [ObservableProperty] private string _statusText = "";
}
