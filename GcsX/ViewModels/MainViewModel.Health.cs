/*
 * Keeps status flags, a load percentage and per-axis offsets for three numbered IMU entries as
 * observable fields. The MVVM toolkit's source generator turns each field into a public property,
 * such as HasSysStatus, that raises a change notification when assigned.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Mapsui.Projections;
using GcsX.Models;

namespace GcsX.ViewModels;

public partial class MainViewModel
{
    [ObservableProperty] private bool _hasSysStatus;
    [ObservableProperty] private double _systemLoadPct;
    [ObservableProperty] private bool _hasPreArmMessages;
    [ObservableProperty] private bool _hasLinkQuality;
    [ObservableProperty] private bool _hasBatteryEndurance;
    /// <summary>
    /// Each axis is a separate field, so each one gets its own property and notification.
    /// </summary>
    [ObservableProperty] private float _imu1OffsetX;
    [ObservableProperty] private float _imu1OffsetY;
    [ObservableProperty] private float _imu1OffsetZ;
    [ObservableProperty] private float _imu2OffsetX;
    [ObservableProperty] private float _imu2OffsetY;
    [ObservableProperty] private float _imu2OffsetZ;
    [ObservableProperty] private float _imu3OffsetX;
    [ObservableProperty] private float _imu3OffsetY;
    [ObservableProperty] private float _imu3OffsetZ;
}
