using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Mapsui.Extensions;
using Mapsui.Projections;
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Styles.Thematics;
using Mapsui.Tiling;
using Mapsui.Widgets;
using Mapsui.UI.Avalonia;
using Color = Mapsui.Styles.Color;
using Pen = Mapsui.Styles.Pen;

namespace GcsX.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
    {
        /// <summary>
        /// Every [ObservableProperty] field produces a generated public property that raises
        /// PropertyChanged only when the new value differs from the old one. The UI must bind to
        /// that property, not to the field.
        /// </summary>
        [ObservableProperty] private double _processMemoryUsage;
        [ObservableProperty] private string _processMemoryText = "Memory: N/A";
        [ObservableProperty] private string _systemMemoryText = "System Memory Usage: N/A";
        [ObservableProperty] private string _cpuStatusText = "CPU: N/A";
        [ObservableProperty] private string _memoryStatusText = "Memory: N/A";
        [ObservableProperty] private string _cpuTooltipText = "CPU: N/A";
        [ObservableProperty] private string _memoryTooltipText = "Memory: N/A";
        /// <summary>
        /// Each change to UpdateSpeed also raises change notifications for IsUpdateSpeedHigh,
        /// Normal, Low and Paused, since they are derived from this string. A new speed name needs
        /// its own flag added here, or bindings to it will not refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUpdateSpeedHigh))]
        [NotifyPropertyChangedFor(nameof(IsUpdateSpeedNormal))]
        [NotifyPropertyChangedFor(nameof(IsUpdateSpeedLow))]
        [NotifyPropertyChangedFor(nameof(IsUpdateSpeedPaused))]
        private string _updateSpeed = "Normal";
        [ObservableProperty] private double _attitudeRoll;
        [ObservableProperty] private double _attitudePitch;
        [ObservableProperty] private double _attitudeYaw;
        [ObservableProperty] private double _batteryVoltage;
        [ObservableProperty] private double _batteryVoltage2;
        [ObservableProperty] private double _batteryCurrent;
        [ObservableProperty] private double _batteryCurrent2;
        [ObservableProperty] private double _altitude;
        [ObservableProperty] private double _airspeed;
        [ObservableProperty] private double _groundspeed;
        [ObservableProperty] private double _climbRate;
        [ObservableProperty] private string _flightMode = "STABILIZE";
        /// <summary>
        /// Changing IsArmed also notifies ArmedText and ArmedColor, which are computed from it and
        /// have no backing fields of their own to trigger updates.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ArmedText))]
        [NotifyPropertyChangedFor(nameof(ArmedColor))]
        private bool _isArmed;
        [ObservableProperty] private int _currentMissionSeq;
        /// <summary>
        /// An empty string means no alert text.
        /// </summary>
        [ObservableProperty] private string _hudAlertText = "";
        [ObservableProperty] private int _hudAlertSeverity;
        [ObservableProperty] private string _gps1Text = "GPS 1: N/A";
        /// <summary>
        /// GPS colours are ARGB hex strings, and the grey default is the one shown before any fix
        /// status arrives.
        /// </summary>
        [ObservableProperty] private string _gps1Color = "#FF888888";
        [ObservableProperty] private string _gps2Text = "GPS 2: N/A";
        [ObservableProperty] private string _gps2Color = "#FF888888";
        [ObservableProperty] private double _droneLatitude;
        [ObservableProperty] private double _droneLongitude;
        [ObservableProperty] private double _homeLatitude;
        [ObservableProperty] private double _homeLongitude;
        [ObservableProperty] private double _mouseLatitude;
        [ObservableProperty] private double _mouseLongitude;
    }
}
