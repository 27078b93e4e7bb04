using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels;

/// <summary>
/// DataFlash log ViewModel — download and analysis of onboard logs.
/// </summary>
public partial class DataFlashLogViewModel : ObservableObject
{
    /// <summary>
    /// Getter-only with no initializer here, so both commands stay null unless assigned in a
    /// constructor; bindings must tolerate null.
    /// </summary>
    public IAsyncRelayCommand? AnalyzeLogCommand { get; }
    public IAsyncRelayCommand? DownloadDataFlashLogCommand { get; }
}
