using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels;

/// <summary>
/// StatusItemViewModel — Represents a status panel item.
/// </summary>
public partial class StatusItemViewModel : ObservableObject
{
    /// <summary>
    /// Base for the typed status items; each derived class adds no members and differs only in
    /// type.
    /// </summary>
    [ObservableProperty] private bool _isVisible;
}

/// <summary>
/// ModeStatusItemViewModel — Strongly-typed mode status item.
/// </summary>
public partial class ModeStatusItemViewModel : StatusItemViewModel
{
}

/// <summary>
/// RollStatusItemViewModel — Strongly-typed roll status item.
/// </summary>
public partial class RollStatusItemViewModel : StatusItemViewModel
{
}

/// <summary>
/// PitchStatusItemViewModel — Strongly-typed pitch status item.
/// </summary>
public partial class PitchStatusItemViewModel : StatusItemViewModel
{
}

/// <summary>
/// YawStatusItemViewModel — Strongly-typed yaw status item.
/// </summary>
public partial class YawStatusItemViewModel : StatusItemViewModel
{
}

/// <summary>
/// Main ViewModel for the aerial telemetry display.
/// </summary>
public partial class MainViewModel
{
    // ─────────────────────────────────────────────────────────────────────
    // Commands
    // ─────────────────────────────────────────────────────────────────────

    public IAsyncRelayCommand? LoadFromFileCommand { get; }
    /// <summary>
    /// These file commands are getter-only and nullable, so they can only be set in a constructor
    /// and stay null otherwise.
    /// </summary>
    public IAsyncRelayCommand? SaveToFileCommand { get; }
    public IAsyncRelayCommand? LoadWaypointsFromFileCommand { get; }
    public IAsyncRelayCommand? SaveWaypointsToFileCommand { get; }

    /// <summary>
    /// Child view models are created once with the main view model and never replaced, so bindings
    /// to them stay valid.
    /// </summary>
    public DataFlashLogViewModel DataFlashLog { get; } = new();
    //
    // ─────────────────────────────────────────────────────────────────────
    // AI Agent
    // ─────────────────────────────────────────────────────────────────────
    //
    public AiAgentViewModel AiAgent { get; } = new();

    // ─────────────────────────────────────────────────────────────────────
    // UI State
    // ─────────────────────────────────────────────────────────────────────
    

    [ObservableProperty] private double _mavLinkFontSize = 12;
    /// <summary>
    /// Nullable command with no initializer; stays null unless a constructor assigns it.
    /// </summary>
    public IRelayCommand? ClearMavLinkMessagesCommand { get; }

    // ─────────────────────────────────────────────────────────────────────
    // Observable Properties (status panel items)
    // Uses strongly-typed derived classes for type safety
    // ─────────────────────────────────────────────────────────────────────

    [ObservableProperty] private ModeStatusItemViewModel _modeStatus = new();
    /// <summary>
    /// Each item is a separate typed instance; replacing one raises a property change for that item
    /// alone.
    /// </summary>
    [ObservableProperty] private RollStatusItemViewModel _rollStatus = new();
    [ObservableProperty] private PitchStatusItemViewModel _pitchStatus = new();
    /// <summary>
    /// Initialized eagerly so bindings to IsVisible never see a null item.
    /// </summary>
    [ObservableProperty] private YawStatusItemViewModel _yawStatus = new();

    // Volt status items
    [ObservableProperty] private StatusItemViewModel _volt1Status = new();
}
