using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Controls;
using GcsX.Services;

namespace GcsX.ViewModels
{
    /// <summary>
    /// One camera feed: an mpv player for the selected RTSP address. The picture goes to the
    /// MpvNativeHostView that showed the session last, into its native window (mpv's "wid") or as
    /// software frames that the view draws itself.
    /// </summary>
    public partial class RtspCameraSession : ObservableObject, IDisposable
    {
        // Observed mpv properties; the index is the observation's reply_userdata.
        private static readonly string[] ObservedProperties = { "width", "height", "container-fps", "video-format" };

        private readonly List<MpvNativeHostView> _hosts = new();
        private IntPtr _mpv;
        private IntPtr _render;
        private Thread? _eventThread;
        private Mpv.RenderUpdateFn? _renderUpdate; // held here while mpv holds the callback
        private IntPtr _playerWindow;
        private bool _playerZeroCopy;
        private int _videoWidth;
        private int _videoHeight;

        public string Id { get; }
        public RtspCameraViewModel Parent { get; }

        /// <summary>The session itself, for bindings that pass the whole session on.</summary>
        public RtspCameraSession Self => this;

        public ObservableCollection<string> AvailableUrls => Parent.RtspUrls;

        [ObservableProperty] private string _name;
        [ObservableProperty] private string? _selectedRtspUrl;
        [ObservableProperty] private bool _isPlaying;
        [ObservableProperty] private bool _isRecording;
        [ObservableProperty] private bool _isUndocked;
        [ObservableProperty] private bool _isSwapped;
        [ObservableProperty] private int _x;
        [ObservableProperty] private int _y;
        [ObservableProperty] private double _width = 480;
        [ObservableProperty] private double _height = 338;
        [ObservableProperty] private double _aspectRatio = 16.0 / 9.0;
        [ObservableProperty] private string _horizontalAlignment = "Center";
        [ObservableProperty] private string _codec = "";
        [ObservableProperty] private double _fps;
        [ObservableProperty] private string _resolution = "";

        public RtspCameraSession(string id, string title, RtspCameraViewModel parent)
        {
            Id = id;
            _name = title;
            Parent = parent;
        }

        /// <summary>The address the undocked window's picker shows: the same value as SelectedRtspUrl.</summary>
        public string? Url
        {
            get => SelectedRtspUrl;
            set => SelectedRtspUrl = value;
        }

        /// <summary>
        /// True while the feed is swapped with the map: the map is then drawn over the feed's
        /// place, and a native window would hide it, so the views draw this feed in software.
        /// Read from the parent, whose SwappedSession is already set when it notifies.
        /// </summary>
        public bool IsOverlayVisible => Parent.SwappedSession == this;

        /// <summary>The view that shows the picture: the one that attached last.</summary>
        internal MpvNativeHostView? ActiveHost => _hosts.Count > 0 ? _hosts[^1] : null;

        [RelayCommand]
        public void Play()
        {
            var url = SelectedRtspUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!MpvLibraryLoader.TryLoadLocal())
            {
                // On Windows this fetches the library in the background; a later Play uses it.
                MpvLibraryLoader.BeginEnsureLoaded();
                return;
            }
            if (_mpv == IntPtr.Zero) CreatePlayer();
            Mpv.Command(_mpv, "loadfile", url.Trim());
            IsPlaying = true;
        }

        [RelayCommand]
        public void Stop()
        {
            if (IsRecording) ToggleRecording();
            if (_mpv != IntPtr.Zero) Mpv.Command(_mpv, "stop");
            IsPlaying = false;
            Codec = "";
            Fps = 0;
            Resolution = "";
        }

        [RelayCommand]
        public async Task Rename()
        {
            var ask = Parent.MainViewModel.ShowTextInputDialogAsync;
            if (ask == null) return;
            var name = await ask("Rename Camera", "Enter camera name:");
            if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        }

        [RelayCommand]
        public void ToggleDock() => IsUndocked = !IsUndocked;

        /// <summary>Saves the current video frame as a PNG under Pictures/GCSX_Captures.</summary>
        [RelayCommand]
        public void TakeSnapshot()
        {
            if (_mpv == IntPtr.Zero || !IsPlaying) return;
            Mpv.Command(_mpv, "screenshot-to-file", CapturePath(Environment.SpecialFolder.MyPictures, "GCSX_Captures", "png"), "video");
        }

        /// <summary>Starts or stops writing the received stream, as is, to Videos/GCSX_Recordings.</summary>
        [RelayCommand]
        public void ToggleRecording()
        {
            if (_mpv == IntPtr.Zero || (!IsRecording && !IsPlaying)) return;
            string target = IsRecording ? "" : CapturePath(Environment.SpecialFolder.MyVideos, "GCSX_Recordings", "mkv");
            if (Mpv.mpv_set_property_string(_mpv, "stream-record", target) >= 0)
                IsRecording = !IsRecording;
        }

        private string CapturePath(Environment.SpecialFolder folder, string subFolder, string extension)
        {
            string dir = Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create), subFolder);
            Directory.CreateDirectory(dir);
            string name = string.Concat(Name.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.{extension}");
        }

        /// <summary>
        /// Points the player at the active view as it is now. mpv takes its window (and its
        /// decoding mode) only when it is created, so a change of either destroys the player, and a
        /// feed that was playing starts again on the new one.
        /// </summary>
        public void ReattachNativeWindow()
        {
            OnPropertyChanged(nameof(ActiveHost));
            if (_mpv == IntPtr.Zero) return;
            if (_playerWindow == (ActiveHost?.VideoWindow ?? IntPtr.Zero) && _playerZeroCopy == Parent.UseZeroCopyHwdec) return;
            DestroyPlayer();
            if (IsPlaying) Play();
        }

        /// <summary>Called after a swap with the map moved; the views may change how they draw this feed.</summary>
        public void NotifyOverlayVisibleChanged()
        {
            OnPropertyChanged(nameof(IsOverlayVisible));
            ReattachNativeWindow();
        }

        internal void AttachHost(MpvNativeHostView host)
        {
            _hosts.Remove(host);
            _hosts.Add(host);
            ReattachNativeWindow();
        }

        internal void DetachHost(MpvNativeHostView host)
        {
            bool wasActive = ActiveHost == host;
            _hosts.Remove(host);
            if (wasActive) ReattachNativeWindow();
        }

        private unsafe void CreatePlayer()
        {
            _mpv = Mpv.mpv_create();
            _playerWindow = ActiveHost?.VideoWindow ?? IntPtr.Zero;
            _playerZeroCopy = Parent.UseZeroCopyHwdec;
            if (_playerWindow != IntPtr.Zero)
            {
                Mpv.mpv_set_option_string(_mpv, "wid", _playerWindow.ToInt64().ToString(CultureInfo.InvariantCulture));
                // Where OpenGL is only a software one (no GPU, a virtual display) mpv would pass its gpu
                // output over for one that opens a window of its own; this keeps it in the given window.
                Mpv.mpv_set_option_string(_mpv, "gpu-sw", "yes");
            }
            else
                Mpv.mpv_set_option_string(_mpv, "vo", "libmpv");
            // Zero-copy hands decoded frames straight to the video output; copy-back works with any output.
            Mpv.mpv_set_option_string(_mpv, "hwdec", _playerZeroCopy ? "auto-safe" : "auto-copy");
            Mpv.mpv_initialize(_mpv);

            if (_playerWindow == IntPtr.Zero)
            {
                fixed (byte* sw = "sw\0"u8)
                {
                    var p = stackalloc Mpv.RenderParam[2];
                    p[0] = new Mpv.RenderParam(Mpv.RenderParamApiType, (IntPtr)sw);
                    p[1] = default;
                    Mpv.mpv_render_context_create(out _render, _mpv, (IntPtr)p);
                }
                _renderUpdate = _ => Dispatcher.UIThread.Post(OnRenderUpdate);
                Mpv.mpv_render_context_set_update_callback(_render, _renderUpdate, IntPtr.Zero);
            }

            for (int i = 0; i < ObservedProperties.Length; i++)
                Mpv.mpv_observe_property(_mpv, (ulong)i, ObservedProperties[i], Mpv.FormatNone);

            var mpv = _mpv;
            _eventThread = new Thread(() => EventLoop(mpv)) { IsBackground = true, Name = "mpv events " + Id };
            _eventThread.Start();
        }

        private void DestroyPlayer()
        {
            var mpv = _mpv;
            if (mpv == IntPtr.Zero) return;
            if (_render != IntPtr.Zero)
            {
                Mpv.mpv_render_context_set_update_callback(_render, null, IntPtr.Zero);
                Mpv.mpv_render_context_free(_render);
                _render = IntPtr.Zero;
            }
            // The event loop leaves once it sees that its player is no longer the current one.
            Volatile.Write(ref _mpv, IntPtr.Zero);
            Mpv.mpv_wakeup(mpv);
            _eventThread?.Join();
            _eventThread = null;
            Mpv.mpv_terminate_destroy(mpv);
            _renderUpdate = null;
            IsRecording = false;
        }

        private void EventLoop(IntPtr mpv)
        {
            while (Volatile.Read(ref _mpv) == mpv)
            {
                var ev = Marshal.PtrToStructure<Mpv.Event>(Mpv.mpv_wait_event(mpv, -1));
                if (ev.EventId == Mpv.EventShutdown) return;
                if (ev.EventId == Mpv.EventPropertyChange && ev.ReplyUserdata < (ulong)ObservedProperties.Length)
                {
                    int index = (int)ev.ReplyUserdata;
                    string? value = Mpv.GetString(mpv, ObservedProperties[index]);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_mpv == mpv) OnVideoProperty(index, value);
                    });
                }
                else if (ev.EventId == Mpv.EventEndFile && ev.Data != IntPtr.Zero)
                {
                    // The stream ended or could not be opened; a replaced or stopped file says so
                    // with another reason and leaves the session as it is.
                    int reason = Marshal.ReadInt32(ev.Data);
                    if (reason == Mpv.EndFileReasonEof || reason == Mpv.EndFileReasonError)
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (_mpv == mpv && IsPlaying) Stop();
                        });
                }
            }
        }

        private void OnVideoProperty(int index, string? value)
        {
            switch (index)
            {
                case 0:
                case 1:
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
                    if (index == 0) _videoWidth = n;
                    else _videoHeight = n;
                    Resolution = _videoWidth > 0 && _videoHeight > 0 ? $"{_videoWidth}x{_videoHeight}" : "";
                    if (_videoWidth > 0 && _videoHeight > 0 && Math.Abs(AspectRatio - (double)_videoWidth / _videoHeight) > 0.001)
                    {
                        AspectRatio = (double)_videoWidth / _videoHeight;
                        // The band split follows each feed's aspect ratio.
                        Parent.UpdateSessionsDimensions();
                    }
                    break;
                case 2:
                    double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double fps);
                    Fps = fps;
                    break;
                case 3:
                    Codec = value ?? "";
                    break;
            }
        }

        /// <summary>
        /// mpv has a new software frame: the active view draws it. Without a view the frame is
        /// still rendered, into a small scratch surface, so playback does not wait on it.
        /// </summary>
        private unsafe void OnRenderUpdate()
        {
            if (_render == IntPtr.Zero || (Mpv.mpv_render_context_update(_render) & Mpv.RenderUpdateFrame) == 0) return;
            if (ActiveHost?.DrawSoftwareFrame() == true) return;
            var scratch = stackalloc uint[16 * 16];
            RenderFrame(16, 16, (IntPtr)scratch, 16 * 4);
        }

        /// <summary>Renders the current frame, scaled and letterboxed, into a bgr0 (Bgra8888) surface.</summary>
        internal unsafe void RenderFrame(int width, int height, IntPtr pixels, int stride)
        {
            if (_render == IntPtr.Zero) return;
            var size = stackalloc int[2] { width, height };
            nuint pitch = (nuint)stride;
            fixed (byte* format = "bgr0\0"u8)
            {
                var p = stackalloc Mpv.RenderParam[5];
                p[0] = new Mpv.RenderParam(Mpv.RenderParamSwSize, (IntPtr)size);
                p[1] = new Mpv.RenderParam(Mpv.RenderParamSwFormat, (IntPtr)format);
                p[2] = new Mpv.RenderParam(Mpv.RenderParamSwStride, (IntPtr)(&pitch));
                p[3] = new Mpv.RenderParam(Mpv.RenderParamSwPointer, pixels);
                p[4] = default;
                Mpv.mpv_render_context_render(_render, (IntPtr)p);
            }
        }

        partial void OnSelectedRtspUrlChanged(string? value)
        {
            OnPropertyChanged(nameof(Url));
            // A playing feed switches to the new address at once.
            if (IsPlaying) Play();
            Parent.MainViewModel.SaveAppConfig();
        }

        partial void OnIsUndockedChanged(bool value)
        {
            Parent.OnUndockChanged?.Invoke(this, value);
            // Docked feeds share the band, so its split changes with every dock or undock.
            Parent.UpdateSessionsDimensions();
            Parent.MainViewModel.SaveAppConfig();
        }

        partial void OnNameChanged(string value) => Parent.MainViewModel.SaveAppConfig();
        partial void OnIsPlayingChanged(bool value) => Parent.MainViewModel.SaveAppConfig();
        partial void OnXChanged(int value) => Parent.MainViewModel.SaveAppConfig();
        partial void OnYChanged(int value) => Parent.MainViewModel.SaveAppConfig();
        partial void OnWidthChanged(double value) => Parent.MainViewModel.SaveAppConfig();
        partial void OnHeightChanged(double value) => Parent.MainViewModel.SaveAppConfig();

        public void Dispose()
        {
            DestroyPlayer();
            GC.SuppressFinalize(this);
        }
    }
}
