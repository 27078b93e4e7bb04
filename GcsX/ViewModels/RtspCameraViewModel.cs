/*
 * A card view model that keeps a list of RTSP URLs and up to four camera sessions, lays the docked
 * sessions out across a video band, and tracks at most one swapped session that turns the map into
 * a small inset. Commands add or remove URLs and sessions, and each one persists the result
 * through MainViewModel.SaveAppConfig. Setting SwappedSession raises change notifications for
 * every map layout property, refreshes each session's overlay and invokes OnSwapChanged. Changes
 * to the band size recompute the session sizes, and toggling zero-copy decoding restarts the
 * native video of every session.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;

namespace GcsX.ViewModels
{
    public partial class RtspCameraViewModel : CardViewModelBase, IDisposable
    {
        public Action<RtspCameraSession, bool>? OnUndockChanged { get; set; }
        [ObservableProperty]
        private RtspCameraSession? _swappedSession;

        /// <summary>
        /// Splits the band width equally among docked sessions after 8 px gaps, with a floor of
        /// 100. Height is the smaller of the band height and the height that width allows at the
        /// session's aspect ratio plus 68 for controls. Example: band 1000x250, three sessions at
        /// 16:9 gives slots of 328, a limit of 184.5+68=252.5, so height 250, video height 182 and
        /// width about 323.6.
        /// </summary>
        public void UpdateSessionsDimensions()
        {
            var visibleSessions = Sessions.Where(s => !s.IsUndocked).ToList();
            int count = visibleSessions.Count;
            if (count == 0) return;

            double islandWidth = VideoBandWidth;
            double islandHeight = VideoBandHeight;

            // Zero or negative values mean the band has not been measured yet, so default sizes
            // are used.
            if (islandWidth <= 0) islandWidth = 1000;
            if (islandHeight <= 0) islandHeight = 250;

            const double spacing = 8.0;
            const double controlsOverhead = 68.0;

            double totalSpacing = spacing * (count - 1);
            double sessionWidth = (islandWidth - totalSpacing) / count;
            if (sessionWidth < 100) sessionWidth = 100;

            for (int i = 0; i < count; i++)
            {
                var s = visibleSessions[i];
                // Set alignments
                if (i == 0) s.HorizontalAlignment = "Left";
                else if (i == count - 1) s.HorizontalAlignment = "Right";
                else s.HorizontalAlignment = "Center";

                double ar = s.AspectRatio;

                // Max height limited by slider or available width-driven height
                double maxHeightPossible = sessionWidth / ar + controlsOverhead;
                double actualSessionHeight = Math.Min(islandHeight, maxHeightPossible);
                if (actualSessionHeight < 100) actualSessionHeight = 100;

                // Derive camera height and width from actual allocated session height
                double camH = actualSessionHeight - controlsOverhead;
                // Clamped because the 100 floor on height can still be below the 68 px overhead
                // only in theory, keeping video height non-negative.
                if (camH < 0) camH = 0;
                double camW = camH * ar;

                s.Height = actualSessionHeight;
                // Width is the video width, not the slot width, so a height-limited session is
                // narrower than its slot.
                s.Width = camW;
            }
        }
        public Action<RtspCameraSession?>? OnSwapChanged { get; set; }

        /// <summary>
        /// Passing the swapped session again un-swaps it, passing another session moves the swap to
        /// it, and null clears it. An undocked session is docked before it is swapped.
        /// </summary>
        [RelayCommand]
        public void ToggleSwap(RtspCameraSession? session)
        {
            // The old session's flag is cleared first so at most one session reports IsSwapped.
            if (SwappedSession != null)
            {
                SwappedSession.IsSwapped = false;
            }

            if (session != null && session.IsUndocked)
            {
                session.IsUndocked = false;
            }

            if (SwappedSession == session)
            {
                SwappedSession = null;
            }
            else
            {
                SwappedSession = session;
                if (SwappedSession != null)
                {
                    SwappedSession.IsSwapped = true;
                }
            }

            MainViewModel.SaveAppConfig();
        }

        public bool IsSwappedMode => SwappedSession != null;

        /// <summary>
        /// NaN leaves the size unset so the map stretches to fill. Swapped mode makes it a 280x180
        /// inset at the bottom-right.
        /// </summary>
        public double MapWidth => IsSwappedMode ? 280 : double.NaN;
        public double MapHeight => IsSwappedMode ? 180 : double.NaN;

        public HorizontalAlignment MapHorizontalAlignment => IsSwappedMode ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        public VerticalAlignment MapVerticalAlignment => IsSwappedMode ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
        public Thickness MapMargin => IsSwappedMode ? new Thickness(0, 0, 16, 72) : new Thickness(0, 0, 0, 0);

        public double MapBorderThickness => IsSwappedMode ? 2 : 0;
        public double MapCornerRadius => IsSwappedMode ? 8 : 0;
        public BoxShadows MapBoxShadow => IsSwappedMode ? BoxShadows.Parse("0 8 32 #80000000") : default;

        public Func<(double Width, double Height)>? GetParentBounds { get; set; }

        public override string Title => "RTSP Camera";
        public override string Icon => "🎥";

        public ObservableCollection<string> RtspUrls { get; } = new ObservableCollection<string>();
        public ObservableCollection<RtspCameraSession> Sessions { get; } = new ObservableCollection<RtspCameraSession>();

        [ObservableProperty]
        private string? _selectedRtspUrl;

        [ObservableProperty]
        private double _videoBandHeight = 250.0;

        [ObservableProperty]
        private double _videoBandWidth = 1000.0;

        [ObservableProperty]
        private bool _useZeroCopyHwdec;

        public RtspCameraViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
        }

        [RelayCommand]
        public async Task AddRtspUrl()
        {
            // With no dialog delegate set, the command does nothing.
            if (MainViewModel.ShowTextInputDialogAsync == null) return;

            var newUrl = await MainViewModel.ShowTextInputDialogAsync("Add RTSP Camera", "Enter RTSP Stream URL:");
            if (string.IsNullOrWhiteSpace(newUrl)) return;

            var cleanUrl = newUrl.Trim();
            // A duplicate URL is not added again but still becomes the selection.
            if (!RtspUrls.Contains(cleanUrl))
            {
                RtspUrls.Add(cleanUrl);
            }

            SelectedRtspUrl = cleanUrl;
            MainViewModel.SaveAppConfig();
        }

        [RelayCommand]
        public void DeleteRtspUrl(string? url)
        {
            if (string.IsNullOrEmpty(url)) return;

            // Checked before the removal: the bound list box clears the selection as its item goes.
            bool wasSelected = SelectedRtspUrl == url;
            RtspUrls.Remove(url);
            if (wasSelected)
            {
                SelectedRtspUrl = RtspUrls.Count > 0 ? RtspUrls[0] : null;
            }
            MainViewModel.SaveAppConfig();
        }

        [RelayCommand(CanExecute = nameof(CanAddSession))]
        public void AddSession()
        {
            // Same limit as CanAddSession, so a direct call cannot go past four either.
            if (Sessions.Count >= 4) return; // Max 4 sessions

            var sessionId = $"Session_{Guid.NewGuid()}";
            var title = $"Camera {Sessions.Count + 1}";
            // Each new session is offset 50 px from the last. The third (count 2) starts at X 116,
            // Y 172.
            var session = new RtspCameraSession(sessionId, title, this)
            {
                X = 16 + (Sessions.Count * 50), // Staggered positioning
                Y = 72 + (Sessions.Count * 50),
                SelectedRtspUrl = SelectedRtspUrl // Default to the currently selected URL
            };
            Sessions.Add(session);
            // HasSessions and CanAddSession are computed from the collection, so their changes
            // must be raised by hand.
            OnPropertyChanged(nameof(HasSessions));
            AddSessionCommand.NotifyCanExecuteChanged();
            MainViewModel.SaveAppConfig();
        }

        public bool CanAddSession => Sessions.Count < 4;
        public bool HasSessions => Sessions.Count > 0;

        [RelayCommand]
        public void RemoveSession(RtspCameraSession? session)
        {
            if (session == null) return;

            // Docking first closes the session's own window, if it has one.
            session.IsUndocked = false;
            // Playback stops and the swap is cleared before the session leaves the collection and
            // is disposed.
            session.Stop();
            if (SwappedSession == session)
            {
                session.IsSwapped = false;
                SwappedSession = null;
            }
            Sessions.Remove(session);
            session.Dispose();
            OnPropertyChanged(nameof(HasSessions));
            AddSessionCommand.NotifyCanExecuteChanged();
            MainViewModel.SaveAppConfig();
        }

        /// <summary>
        /// Disposes every session but leaves them in the collection.
        /// </summary>
        public void Dispose()
        {
            foreach (var session in Sessions)
            {
                session.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Every map property below is derived from SwappedSession, so each is raised when it
        /// changes.
        /// </summary>
        partial void OnSwappedSessionChanged(RtspCameraSession? value)
        {
            OnPropertyChanged(nameof(IsSwappedMode));
            OnPropertyChanged(nameof(MapWidth));
            OnPropertyChanged(nameof(MapHeight));
            OnPropertyChanged(nameof(MapHorizontalAlignment));
            OnPropertyChanged(nameof(MapVerticalAlignment));
            OnPropertyChanged(nameof(MapMargin));
            OnPropertyChanged(nameof(MapBorderThickness));
            OnPropertyChanged(nameof(MapCornerRadius));
            OnPropertyChanged(nameof(MapBoxShadow));

            foreach (var s in Sessions)
            {
                s.NotifyOverlayVisibleChanged();
            }

            OnSwapChanged?.Invoke(value);
        }

        partial void OnVideoBandHeightChanged(double value)
        {
            // Values below 50 neither resize the sessions nor save the config.
            if (value < 50) return;
            UpdateSessionsDimensions();
            MainViewModel?.SaveAppConfig();
        }

        partial void OnVideoBandWidthChanged(double value)
        {
            // Unlike a height change, a width change resizes the sessions without saving the
            // config.
            UpdateSessionsDimensions();
        }

        partial void OnUseZeroCopyHwdecChanged(bool value)
        {
            foreach (var session in Sessions)
            {
                // Each session is stopped before its native window is reattached. Only sessions
                // that were playing are started again.
                bool wasPlaying = session.IsPlaying;
                if (wasPlaying)
                {
                    session.Stop();
                }

                session.ReattachNativeWindow();

                if (wasPlaying)
                {
                    session.Play();
                }
            }

            MainViewModel?.SaveAppConfig();
        }
    }
}
