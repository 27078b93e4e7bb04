/*
 * Holds the view model's telemetry readouts as observable fields. The MVVM Toolkit source
 * generator turns each underscore-prefixed field into a public property, so bound views refresh
 * whenever a new value is assigned through that property rather than the field.
 */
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
        /// Each generated property raises change notification only when the assigned value differs
        /// from the current one, so a repeated identical reading causes no view update.
        /// </summary>
        [ObservableProperty] private double _processMemoryUsage;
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
        /// <summary>
        /// Setting IsArmed also raises notifications for ArmedText and ArmedColor, so bindings on
        /// those values re-read them whenever the armed state flips.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ArmedText))]
        [NotifyPropertyChangedFor(nameof(ArmedColor))]
        private bool _isArmed;
        /// <summary>
        /// Positions are held as separate latitude and longitude doubles, so updating one point
        /// raises two notifications, one per coordinate.
        /// </summary>
        [ObservableProperty] private double _droneLatitude;
        [ObservableProperty] private double _droneLongitude;
        [ObservableProperty] private double _homeLatitude;
        [ObservableProperty] private double _homeLongitude;
        [ObservableProperty] private double _mouseLatitude;
        [ObservableProperty] private double _mouseLongitude;
    }
}
