using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels;

/// <summary>
/// AI agent ViewModel — chat panel state.
/// </summary>
public partial class AiAgentViewModel : ObservableObject
{
    [ObservableProperty] private bool _isAiPanelExpanded;
    /// <summary>
    /// Default font size 12 matches MainViewModel's MavLinkFontSize default.
    /// </summary>
    [ObservableProperty] private double _chatFontSize = 12;

    /// <summary>
    /// Nullable command; a view binding to it gets no action while it is null.
    /// </summary>
    public IRelayCommand? ClearChatCommand { get; }
}
