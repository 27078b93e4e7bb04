/*
 * Holds one mission item as an observable object for data binding: a command name, four generic
 * parameters, position and altitude with a frame, list-position flags, and per-leg stats. Changing
 * Command, Latitude, Longitude or Frame raises change notifications for the computed properties
 * that depend on them. Bound views therefore refresh labels, map visibility and frame text without
 * separate calls. The command name picks the parameter labels and, through the case-insensitive
 * LocationCommands set, decides whether the item has a position and an altitude frame. Clone
 * produces a detached copy with the same values.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.Models;

public class WaypointItem : ObservableObject
{
    private int _sequence;
    public int Sequence
    {
        get => _sequence;
        set => SetProperty(ref _sequence, value);
    }
    
    /// <summary>
    /// Starts as WAYPOINT, so the labels, IsMapWaypoint and HasAltitudeFrame have a known command
    /// before any assignment.
    /// </summary>
    private string _command = "WAYPOINT";
    public string Command
    {
        get => _command;
        set
        {
            // Null or empty assignments are dropped silently, which keeps Command non-empty for
            // the switches and set lookup below.
            if (string.IsNullOrEmpty(value)) return;
            // SetProperty returns true only when the value actually changed, so dependents are
            // re-announced only on a real change.
            if (SetProperty(ref _command, value))
            {
                OnPropertyChanged(nameof(IsMapWaypoint));
                OnPropertyChanged(nameof(HasAltitudeFrame));
                OnPropertyChanged(nameof(DisplayFrame));
                
                // Notify DataGrid to update its dynamic fields
                OnPropertyChanged(nameof(Param1Label));
                OnPropertyChanged(nameof(Param2Label));
                OnPropertyChanged(nameof(Param3Label));
                OnPropertyChanged(nameof(Param4Label));
            }
        }
    }

    // Dynamic parameter headers
    public string Param1Label => Command switch {
        "TAKEOFF" or "VTOL_TAKEOFF" => "Pitch (°)",
        "LOITER_TIME" or "DELAY" or "CONDITION_DELAY" => "Time (s)",
        "LOITER_TURNS" => "Turns",
        "LOITER_TO_ALT" => "Heading",
        "DO_CHANGE_SPEED" => "Type",
        "DO_JUMP" => "Target WP #",
        "DO_SET_CAM_TRIGG_DIST" => "Dist (m)",
        "DO_SET_ROI" => "ROI Mode",
        "DO_SET_SERVO" or "DO_REPEAT_SERVO" => "Servo #",
        "DO_SET_RELAY" or "DO_REPEAT_RELAY" => "Relay #",
        "DO_DIGICAM_CONTROL" => "Session",
        "DO_MOUNT_CONTROL" or "DO_GIMBAL_MANAGER_PITCHYAW" => "Pitch (°)",
        "DO_WINCH" => "Winch #",
        "DO_GRIPPER" => "Gripper #",
        _ => "Delay / P1"
    };

    /// <summary>
    /// Like Param1Label, each label switch matches Command case-sensitively, unlike
    /// LocationCommands, and falls back to a generic name. For example, DO_JUMP shows Target WP #
    /// and Repeat Count for the first two parameters, while an unlisted command such as LAND shows
    /// Delay / P1 and P2.
    /// </summary>
    public string Param2Label => Command switch {
        "LOITER_TURNS" or "LOITER_TIME" => "Heading Req.",
        "DO_CHANGE_SPEED" => "Speed (m/s)",
        "DO_JUMP" => "Repeat Count",
        "DO_SET_CAM_TRIGG_DIST" => "Shutter (ms)",
        "DO_SET_SERVO" or "DO_REPEAT_SERVO" => "PWM (us)",
        "DO_SET_RELAY" or "DO_REPEAT_RELAY" => "State (0/1)",
        "DO_MOUNT_CONTROL" => "Roll (°)",
        "DO_GIMBAL_MANAGER_PITCHYAW" => "Yaw (°)",
        "DO_WINCH" => "Action",
        "DO_GRIPPER" => "Action",
        _ => "P2"
    };

    public string Param3Label => Command switch {
        "LOITER_TURNS" or "LOITER_TIME" => "Radius (m)",
        "DO_REPEAT_SERVO" or "DO_REPEAT_RELAY" => "Repeat Count",
        "DO_MOUNT_CONTROL" => "Yaw (°)",
        "DO_WINCH" => "Length (m)",
        _ => "P3"
    };

    /// <summary>
    /// WAYPOINT and SPLINE_WAYPOINT appear only in this switch, so those commands get a Yaw label
    /// for Param4 and generic names for the other three parameters.
    /// </summary>
    public string Param4Label => Command switch {
        "TAKEOFF" or "VTOL_TAKEOFF" => "Yaw (°)",
        "LOITER_TURNS" or "LOITER_TIME" or "WAYPOINT" or "SPLINE_WAYPOINT" => "Yaw (°)",
        "DO_REPEAT_SERVO" or "DO_REPEAT_RELAY" => "Cycle (s)",
        "DO_WINCH" => "Rate (m/s)",
        _ => "P4"
    };

    private double _param1;
    public double Param1
    {
        get => _param1;
        set => SetProperty(ref _param1, value);
    }

    private double _param2;
    public double Param2
    {
        get => _param2;
        set => SetProperty(ref _param2, value);
    }

    private double _param3;
    public double Param3
    {
        get => _param3;
        set => SetProperty(ref _param3, value);
    }

    private double _param4;
    public double Param4
    {
        get => _param4;
        set => SetProperty(ref _param4, value);
    }

    /// <summary>
    /// New items start at altitude 50 with Frame set to Relative.
    /// </summary>
    private double _altitude = 50;
    public double Altitude
    {
        get => _altitude;
        set => SetProperty(ref _altitude, value);
    }

    private double _latitude;
    public double Latitude
    {
        get => _latitude;
        // IsMapWaypoint depends on the coordinates, so a coordinate change re-announces it;
        // Longitude below does the same.
        set { if (SetProperty(ref _latitude, value)) OnPropertyChanged(nameof(IsMapWaypoint)); }
    }

    private double _longitude;
    public double Longitude
    {
        get => _longitude;
        set { if (SetProperty(ref _longitude, value)) OnPropertyChanged(nameof(IsMapWaypoint)); }
    }

    private string _frame = "Relative";
    public string Frame
    {
        get => _frame;
        // DisplayFrame reads Frame, so it is re-announced when Frame changes.
        set { if (SetProperty(ref _frame, value)) OnPropertyChanged(nameof(DisplayFrame)); }
    }

    private bool _isFirst;
    public bool IsFirst
    {
        get => _isFirst;
        set => SetProperty(ref _isFirst, value);
    }

    private bool _isLast;
    public bool IsLast
    {
        get => _isLast;
        set => SetProperty(ref _isLast, value);
    }

    /// <summary>
    /// True only for a location command with a non-zero coordinate. A WAYPOINT at 0,0 is not a map
    /// point while one at 0,12 is, and DO_SET_ROI with coordinates also counts.
    /// </summary>
    public bool IsMapWaypoint => 
        LocationCommands.Contains(Command) && 
        (Latitude != 0 || Longitude != 0);

    /// <summary>
    /// DO_SET_ROI is in LocationCommands but is excluded here, so it can be a map point yet has no
    /// altitude frame.
    /// </summary>
    public bool HasAltitudeFrame =>
        LocationCommands.Contains(Command) &&
        !string.Equals(Command, "DO_SET_ROI", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty text for non-location commands and for DO_SET_ROI, so those items show no frame.
    /// </summary>
    public string DisplayFrame => HasAltitudeFrame ? Frame : string.Empty;
    
    /// <summary>
    /// Case-insensitive, so waypoint or Waypoint counts the same as WAYPOINT in IsMapWaypoint and
    /// HasAltitudeFrame.
    /// </summary>
    private static readonly HashSet<string> LocationCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "WAYPOINT", "SPLINE_WAYPOINT", "TAKEOFF", "LAND", "VTOL_TAKEOFF", "VTOL_LAND", 
        "LOITER_UNLIM", "LOITER_TURNS", "LOITER_TIME", "LOITER_TO_ALT", "PAYLOAD_PLACE", "DO_SET_ROI"
    };

    // Cached mission stats
    private double _distance;
    /// <summary>
    /// Distance, Azimuth, Gradient and Angle are only stored and notified here; nothing in this
    /// class computes them.
    /// </summary>
    public double Distance
    {
        get => _distance;
        set => SetProperty(ref _distance, value);
    }

    private double _azimuth;
    public double Azimuth
    {
        get => _azimuth;
        set => SetProperty(ref _azimuth, value);
    }

    private double _gradient;
    public double Gradient
    {
        get => _gradient;
        set => SetProperty(ref _gradient, value);
    }

    private double _angle;
    public double Angle
    {
        get => _angle;
        set => SetProperty(ref _angle, value);
    }

    /// <summary>
    /// Copies every stored value into a new item that starts with no subscribers, so the Command
    /// setter's notifications fire only on the new object.
    /// </summary>
    public WaypointItem Clone()
    {
        return new WaypointItem
        {
            Sequence = this.Sequence,
            Command = this.Command,
            Param1 = this.Param1,
            Param2 = this.Param2,
            Param3 = this.Param3,
            Param4 = this.Param4,
            Altitude = this.Altitude,
            Latitude = this.Latitude,
            Longitude = this.Longitude,
            Frame = this.Frame,
            IsFirst = this.IsFirst,
            IsLast = this.IsLast,
            Distance = this.Distance,
            Azimuth = this.Azimuth,
            Gradient = this.Gradient,
            Angle = this.Angle
        };
    }
}
