/*
 * Coordinates the log page: it switches between the messages and DataFlash tabs and starts log
 * download or analysis through delegates held by the parent view model. Results and failures are
 * reported in the status text, while connection state comes from the parent.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using GcsX.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels
{
    public partial class DataFlashLogViewModel : ViewModelBase
    {
        /// <summary>
        /// Parent view model that supplies the connection flag and the optional delegates for the
        /// downloader window, the file picker and the analysis window.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        [ObservableProperty]
        private bool _isMessagesTabSelected = true;

        [ObservableProperty]
        private bool _isDataFlashTabSelected;

        [ObservableProperty]
        private string _logProcessStatusText = "No log selected. Select an action above.";

        [ObservableProperty]
        private double _logProcessProgress;

        [ObservableProperty]
        private bool _isLogProcessActive;

        public DataFlashLogViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
        }

        [RelayCommand]
        private void SelectMessagesTab()
        {
            // Both flags are set together so that only one tab counts as selected at a time.
            IsMessagesTabSelected = true;
            IsDataFlashTabSelected = false;
        }

        [RelayCommand]
        private void SelectDataFlashTab()
        {
            IsMessagesTabSelected = false;
            IsDataFlashTabSelected = true;
        }

        /// <summary>
        /// Download is only offered while the parent reports a connection.
        /// </summary>
        private bool CanDownloadDataFlashLog() => _mainViewModel.IsConnected;

        [RelayCommand(CanExecute = nameof(CanDownloadDataFlashLog))]
        private async Task DownloadDataFlashLog()
        {
            // The delegate may be unassigned; in that case a status message is shown instead of
            // throwing.
            if (_mainViewModel.OpenLogDownloaderWindowAsync != null)
            {
                await _mainViewModel.OpenLogDownloaderWindowAsync();
            }
            else
            {
                LogProcessStatusText = "로그 다운로더를 열 수 없습니다.";
            }
        }

        [RelayCommand]
        private async Task AnalyzeLog()
        {
            // If either delegate is missing, the command returns without touching the status text.
            if (_mainViewModel.RequestOpenLogFilePickerAsync == null || _mainViewModel.OpenLogAnalysisWindowAsync == null)
            {
                return;
            }

            try
            {
                var selectedLogPath = await _mainViewModel.RequestOpenLogFilePickerAsync();
                // An empty or null path from a cancelled picker, or a path to a file that no
                // longer exists, both end as a cancelled analysis.
                if (string.IsNullOrEmpty(selectedLogPath) || !File.Exists(selectedLogPath))
                {
                    LogProcessStatusText = "Analysis cancelled: No file selected.";
                    return;
                }

                await _mainViewModel.OpenLogAnalysisWindowAsync(selectedLogPath);
            }
            catch (Exception ex)
            {
                // Errors from the picker or the analysis window are shown here and not passed back
                // to the command.
                LogProcessStatusText = $"Log analysis failed: {ex.Message}";
            }
        }
    }
}
