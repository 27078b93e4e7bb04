/*
 * Holds bindable state for the main view model: sixteen RC channel values, sixteen servo output
 * values, an airspace warning text and EKF status figures. Each member is a CommunityToolkit
 * [ObservableProperty] partial property. The source generator supplies its storage and a setter
 * that raises change notifications only when the new value differs from the stored one. The
 * members share no logic and impose no call order.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    /// <summary>
    /// The sixteen RC channel properties all start at 1500, so a bound view shows that value until
    /// something first assigns the channel.
    /// </summary>
    [ObservableProperty]
    public partial ushort RcCh1 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh2 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh3 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh4 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh5 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh6 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh7 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh8 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh9 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh10 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh11 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh12 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh13 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh14 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh15 { get; set; } = 1500;
    [ObservableProperty]
    public partial ushort RcCh16 { get; set; } = 1500;

    /// <summary>
    /// No initializer, so each servo output starts at the ushort default of 0, unlike the RC
    /// channels above.
    /// </summary>
    [ObservableProperty]
    public partial ushort ServoOut1 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut2 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut3 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut4 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut5 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut6 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut7 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut8 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut9 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut10 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut11 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut12 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut13 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut14 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut15 { get; set; }
    [ObservableProperty]
    public partial ushort ServoOut16 { get; set; }

    // --- Simple HUD Warning Properties ---
    // Null while the vehicle is outside every zone: the map's no-fly banner shows only when it is set.
    [ObservableProperty]
    public partial string? AirspaceBreachText { get; set; }

    /// <summary>
    /// Starts false, and the four variance properties below start at 0.0. They are set
    /// independently, so nothing in this file keeps the flag and the variances in step.
    /// </summary>
    [ObservableProperty]
    public partial bool HasEkfStatus { get; set; }

    /// <summary>
    /// Plain doubles with no range check here; any value assigned, including negative or NaN, is
    /// stored and raised to bound views as is.
    /// </summary>
    [ObservableProperty]
    public partial double EkfVelocityVariance { get; set; }

    [ObservableProperty]
    public partial double EkfPosHorizVariance { get; set; }

    [ObservableProperty]
    public partial double EkfPosVertVariance { get; set; }

    [ObservableProperty]
    public partial double EkfCompassVariance { get; set; }

}
