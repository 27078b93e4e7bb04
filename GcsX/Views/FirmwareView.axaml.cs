/*
 * Keeps the firmware log scrolled to its newest output: each data-context change rehooks the
 * firmware view model's change notifications, and each FirmwareLog change posts a scroll to the
 * end of FirmwareLogScroll.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Threading;
using GcsX.ViewModels;

namespace GcsX.Views
{
    public partial class FirmwareView : UserControl
    {
        FirmwareViewModel? _firmware;

        public FirmwareView()
        {
            InitializeComponent();

            // A data context that isn't a MainViewModel passes null, which only detaches the
            // previous view model.
            DataContextChanged += (_, _) =>
                Attach((DataContext as MainViewModel)?.Firmware);
        }

        void Attach(FirmwareViewModel? firmware)
        {
            // Unhooks the previous view model first, so a replaced one no longer triggers
            // scrolling here.
            if (_firmware != null)
                _firmware.PropertyChanged -= OnFirmwarePropertyChanged;
            _firmware = firmware;
            if (_firmware != null)
                _firmware.PropertyChanged += OnFirmwarePropertyChanged;
        }

        void OnFirmwarePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FirmwareViewModel.FirmwareLog))
                return;
            // Queued on the UI thread, so the scroll also runs when the change is raised on
            // another thread.
            Dispatcher.UIThread.Post(() =>
                this.FindControl<ScrollViewer>("FirmwareLogScroll")?.ScrollToEnd());
        }
    }
}
