/*
 * Runs the firmware screen. The operator picks or downloads an ArduPilot .apj and then either
 * flashes it over USB through FirmwareUploader or stages it on a relay so a phone in the field can
 * flash it; every outcome reaches the view through observable properties. FlashFirmware checks
 * arming, the file and a same-hash prompt, gets the board into its bootloader by a fast probe, a
 * MAVLink reboot or a longer probe, and runs the uploader with a progress callback that uses -2/-1
 * as phase sentinels. The online list loads official and company builds and fills vehicle → board
 * → build selectors in a cascade guarded by _isPopulating. Remote staging recomputes readiness on
 * many property changes, polls relay status while the panel is open, uploads, watches the
 * transfer, and keeps the MAVLink link watchdog silenced until the board is back. The MAVLink
 * service and its serial port are shared with MainViewModel, so the reboot paths disconnect it
 * before the uploader opens the port.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels;

public partial class FirmwareViewModel : ViewModelBase
{
    /// <summary>
    /// Shared app view model. It supplies the MAVLink service, connection, arm and battery state,
    /// the baud rate, the relay settings and the optional picker and confirm callbacks, which may
    /// be null.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    
    // Cancellation support for an in-progress flash, plus the state the abort confirmation uses.
    private CancellationTokenSource? _flashCts;
    /// <summary>
    /// Set by StartEraseIndicator when the progress callback sees -1. CancelFlash and the catch
    /// blocks read it to decide whether the board still holds a bootable image, and it is reset at
    /// the start and end of every flash.
    /// </summary>
    private volatile bool _eraseStarted;
    /// <summary>
    /// Cancels the background ramp task of the erase bar. StartEraseIndicator replaces it and
    /// StopEraseIndicator clears it.
    /// </summary>
    private CancellationTokenSource? _eraseCts;

    // Estimated chip-erase duration (ms). The bootloader sends no progress until erase finishes, so the
    // upload looks frozen. Two-phase: drive the bar from 0 to EraseCap over ~EraseExpectedMs, then
    // snap to 100% once programming reports real progress — see StartEraseIndicator/StopEraseIndicator.
    private const int EraseExpectedMs = 12000;
    /// <summary>
    /// With the defaults, 12000 / 120 = 100 ticks, each adding 0.99 / 100 = 0.0099, so the bar
    /// reaches the 0.99 cap after about 12 s if programming has not started.
    /// </summary>
    private const int EraseTickMs = 120;
    /// <summary>
    /// Kept below 1.0 so only StopEraseIndicator(success: true) ever shows a full erase bar.
    /// </summary>
    private const double EraseCap = 0.99;

    /// <summary>
    /// Delay between relay status polls in ProbeStatusLoopAsync while the remote panel is open.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Upper bound that ReleaseSilenceHoldWhenTelemetryReturnsAsync waits for vehicle packets after
    /// a final remote result before it turns the watchdog back on.
    /// </summary>
    private static readonly TimeSpan PostFlashQuietGrace = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Both silence-hold release loops count a vehicle packet younger than this as telemetry having
    /// returned.
    /// </summary>
    private static readonly TimeSpan TelemetryBackWindow = TimeSpan.FromSeconds(3);

    // --- Locally staged firmware file (for flashing via USB) ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirmwareFile))]
    [NotifyCanExecuteChangedFor(nameof(FlashFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(StageRemoteFirmwareCommand))]
    private string _firmwareFilePath = "";

    /// <summary>
    /// Display name only. Flashing and remote staging read FirmwareFilePath.
    /// </summary>
    [ObservableProperty]
    private string _firmwareFileName = "No file selected";

    /// <summary>
    /// Feeds the USB flash CanExecute through FirmwareSelectionPolicy and the remote readiness
    /// inputs.
    /// </summary>
    public bool HasFirmwareFile => !string.IsNullOrEmpty(FirmwareFilePath);

    /// <summary>
    /// True from just after the pre-flash checks pass until FlashFirmware's finally. It gates file
    /// selection, remote staging and the online list commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFlashProgress))]
    [NotifyCanExecuteChangedFor(nameof(FlashFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectFirmwareFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(StageRemoteFirmwareCommand))]
    private bool _isFlashing;

    /// <summary>
    /// Set once a cancel goes through, so the Cancel button disables itself until the flash ends
    /// and clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelFlashCommand))]
    private bool _isCancelRequested;

    // --- Outcome of the last flash attempt, shown in a modal overlay over the form. ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFlashResult))]
    private string _flashResultText = "";

    /// <summary>
    /// The result overlay shows whenever there is text. ClearFlashResult empties it before each new
    /// selection, download or flash.
    /// </summary>
    public bool HasFlashResult => !string.IsNullOrEmpty(FlashResultText);

    // What kind of completion screen this is — sets the icon, colour and panel accent above the message.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFlashResultSuccess))]
    [NotifyPropertyChangedFor(nameof(IsFlashResultWarning))]
    [NotifyPropertyChangedFor(nameof(IsFlashResultFailure))]
    private FlashResultSeverity _flashResultSeverity = FlashResultSeverity.None;

    /// <summary>
    /// Three exclusive flags the view binds to; with severity None all three are false.
    /// </summary>
    public bool IsFlashResultSuccess => FlashResultSeverity == FlashResultSeverity.Success;
    public bool IsFlashResultWarning => FlashResultSeverity == FlashResultSeverity.Warning;
    public bool IsFlashResultFailure => FlashResultSeverity == FlashResultSeverity.Failure;

    /// <summary>
    /// When true, a successful USB flash leaves IsFlashCompleted false, so the same file can be
    /// flashed to another board without reselecting it.
    /// </summary>
    [ObservableProperty]
    private bool _multiDeviceUpload;

    /// <summary>
    /// Programming progress from 0 to 1. It takes the uploader's non-sentinel values during USB
    /// flashing and the relay-reported values during remote flashing.
    /// </summary>
    [ObservableProperty]
    private double _flashProgress;

    /// <summary>
    /// Separate 0 to 1 erase bar, driven only by StartEraseIndicator and StopEraseIndicator.
    /// </summary>
    [ObservableProperty]
    private double _eraseProgress;

    /// <summary>
    /// Both erase helpers set this false; the erase bar shows the timed ramp instead.
    /// </summary>
    [ObservableProperty]
    private bool _isEraseIndeterminate;

    [ObservableProperty]
    private string _flashStatusText = "Initializing…";

    /// <summary>
    /// True while the bootloader-wait or erase sentinel is in effect, and during relay staging and
    /// remote phases that report no numeric progress.
    /// </summary>
    [ObservableProperty]
    private bool _isFlashProgressIndeterminate;

    /// <summary>
    /// On-screen log. Flash and remote lines are appended through UI-thread posts, so background
    /// callbacks can write to it.
    /// </summary>
    [ObservableProperty]
    private string _firmwareLog = "";

    /// <summary>
    /// Set after a successful single-device USB flash to block re-flashing. Choosing or downloading
    /// a file resets it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FlashFirmwareCommand))]
    private bool _isFlashCompleted;

    // --- Online firmware list ---
    private readonly ApFirmwareService _apFirmware = new ApFirmwareService();
    /// <summary>
    /// Latest official manifest. A failed fetch throws before the assignment, so the list from an
    /// earlier successful load is kept.
    /// </summary>
    private List<ApFirmwareInfo>? _officialFirmware;
    /// <summary>
    /// Latest company build list, with the same keep-on-failure behaviour as the official list.
    /// </summary>
    private List<ApFirmwareInfo>? _companyFirmware;
    /// <summary>
    /// Merged and filtered list from which the vehicle, board and firmware selectors are all
    /// derived.
    /// </summary>
    private List<ApFirmwareInfo> _allFirmware = new List<ApFirmwareInfo>();
    /// <summary>
    /// Incremented for each manifest load. A load whose number no longer matches drops its late
    /// company result.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// While true, RebuildBoards and RebuildFirmwareList return at once. Refilling a collection or
    /// setting a selection fires change callbacks that would otherwise rebuild a half-filled list.
    /// </summary>
    private bool _isPopulating;
    /// <summary>
    /// Token of the latest download; a new download cancels the previous one before replacing it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Distinct, sorted vehicle groups taken from _allFirmware.
    /// </summary>
    public ObservableCollection<string> VehicleTypes { get; } = new ObservableCollection<string>();
    /// <summary>
    /// Fixed channel names; the selected one is passed to MatchesChannel when filtering boards and
    /// builds.
    /// </summary>
    public ObservableCollection<string> ReleaseTypes { get; } = new ObservableCollection<string> { "Stable", "Beta", "Dev" };
    /// <summary>
    /// Platforms for the selected vehicle and channel, refilled by RebuildBoards.
    /// </summary>
    public ObservableCollection<string> Boards { get; } = new ObservableCollection<string>();
    /// <summary>
    /// Builds for the selected vehicle, channel and board, in the order given by
    /// ApFirmwareSelection.OrderForList.
    /// </summary>
    public ObservableCollection<ApFirmwareInfo> AvailableFirmware { get; } = new ObservableCollection<ApFirmwareInfo>();

    /// <summary>
    /// A change triggers RebuildBoards through OnSelectedVehicleTypeChanged.
    /// </summary>
    [ObservableProperty]
    private string? _selectedVehicleType;

    /// <summary>
    /// Default channel. Changing it also rebuilds the board list.
    /// </summary>
    [ObservableProperty]
    private string _selectedReleaseType = "Stable";

    /// <summary>
    /// A change rebuilds the firmware list, which resets SelectedFirmware to the first matching
    /// build.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadFirmwareCommand))]
    private string? _selectedBoard;

    /// <summary>
    /// The build DownloadFirmwareAsync fetches; null disables Download.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadFirmwareCommand))]
    private ApFirmwareInfo? _selectedFirmware;

    /// <summary>
    /// True only during the official-manifest part of LoadManifestAsync. The company list can still
    /// be loading after this clears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnlineBusy))]
    [NotifyCanExecuteChangedFor(nameof(LoadOnlineFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadFirmwareCommand))]
    private bool _isLoadingManifest;

    /// <summary>
    /// Set for the whole download. While it is true, LoadManifestAsync leaves OnlineStatusText to
    /// the download's own messages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnlineBusy))]
    [NotifyCanExecuteChangedFor(nameof(LoadOnlineFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(StageRemoteFirmwareCommand))]
    private bool _isDownloadingFirmware;

    /// <summary>
    /// Set the first time ApplyFirmwareList runs. RebuildBoards and RebuildFirmwareList do nothing
    /// before that.
    /// </summary>
    [ObservableProperty]
    private bool _manifestLoaded;

    /// <summary>
    /// Value from 0 to 1, posted from the download service's progress reports.
    /// </summary>
    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _onlineStatusText = "온라인 펌웨어 목록을 불러옵니다. 갱신하려면 'Refresh'를 누르세요.";

    // --- Remote flashing through the relay ---
    private CancellationTokenSource? _remoteCts;
    /// <summary>
    /// Owns the current status-probe loop. RestartStatusProbe cancels the old one before starting
    /// another.
    /// </summary>
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// Handle returned by MavLinkService.ExpectSilence; while it is held the link watchdog stays
    /// quiet, and disposing it ends the silence.
    /// </summary>
    private IDisposable? _flashSilenceHold;

    /// <summary>
    /// True for the whole StageRemoteFirmware call, including the watch. It blocks USB flashing and
    /// file selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFlashProgress))]
    [NotifyCanExecuteChangedFor(nameof(StageRemoteFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelRemoteFirmwareCommand))]
    [NotifyCanExecuteChangedFor(nameof(FlashFirmwareCommand))]
    private bool _isRemoteFlashing;

    /// <summary>
    /// Opening or closing the panel starts or stops the relay status probe.
    /// </summary>
    [ObservableProperty]
    private bool _isRemotePanelOpen;

    [ObservableProperty]
    private string _remoteStatusText = "위 FIRMWARE FILE 의 .apj 가 그대로 전송됩니다. 기기 코드를 확인하고 'Send to phone'을 누르면 릴레이에 올라갑니다. 실제 굽기는 폰에서 승인해야 시작됩니다.";

    /// <summary>
    /// Last firmware state string from the relay, such as "delivered", "flashing" or "done".
    /// CancelRemoteFirmware reads it to decide whether the relay can still discard the image.
    /// </summary>
    [ObservableProperty]
    private string _remoteState = "";

    /// <summary>
    /// Text from RemoteFlashReadiness.Blocker. Any non-empty text disables Send to phone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRemoteDisabledReason))]
    private string _remoteDisabledReason = "보낼 펌웨어가 없습니다 — 'Browse…' 로 .apj 를 고르거나, 위 온라인 목록에서 'Download' 로 내려받으세요. FIRMWARE FILE 에 있는 파일이 그대로 전송됩니다.";

    /// <summary>
    /// Newline-joined list from RemoteFlashReadiness.WaitingFor. It is informational and does not
    /// gate the command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRemoteWaitingFor))]
    private string _remoteWaitingFor = "";

    /// <summary>
    /// Preview of the file and its parsed facts, built by UpdateRemoteSendPreview.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRemoteSendSummary))]
    private string _remoteSendSummary = "";

    /// <summary>
    /// Cache key for the background .apj parse; the fact fields below belong to this path only.
    /// </summary>
    private string? _apjFactsPath;
    private int? _apjFactsBoardId;
    /// <summary>
    /// File size in bytes, also passed to the readiness check as PendingUploadBytes.
    /// </summary>
    private long _apjFactsBytes;
    private string? _apjFactsError;
    /// <summary>
    /// True from the moment a new path is seen until its background parse posts back.
    /// </summary>
    private bool _apjFactsLoading;

    /// <summary>
    /// Snapshot of the last relay probe answer. ResetProbe clears all four fields when the device
    /// code or relay URL changes.
    /// </summary>
    private bool _probeAnswered;
    private bool _probeDeviceRegistered;
    private bool _probePhoneOnControl;
    private string? _probeError;

    /// <summary>
    /// How WatchRemoteFlashAsync ended. StageRemoteFirmware's finally picks the matching way to
    /// release the silence hold.
    /// </summary>
    private enum RemoteWatchOutcome
    {
        /// <summary>
        /// The phone reported a final state, either done or failed.
        /// </summary>
        Terminal,
        /// <summary>
        /// A different transfer now holds the relay slot for this device.
        /// </summary>
        Superseded,
        /// <summary>
        /// Timeout, unreachable relay, operator stop, or an exit before watching began; this is the
        /// starting value.
        /// </summary>
        GaveUp,
    }

    /// <summary>
    /// Listens to MainViewModel so the USB button and remote readiness follow connection, arming
    /// and battery changes.
    /// </summary>
    public FirmwareViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        _mainViewModel.PropertyChanged += (_, e) =>
        {
            // A connect or disconnect changes whether USB flashing is allowed and what the remote
            // checks report.
            if (e.PropertyName == nameof(MainViewModel.IsConnected))
            {
                FlashFirmwareCommand.NotifyCanExecuteChanged();
                RefreshRemoteReadiness();
                return;
            }

            // Arm and battery changes matter only to the readiness text shown in the open remote
            // panel, so they are ignored while it is closed.
            if (IsRemotePanelOpen && e.PropertyName is nameof(MainViewModel.IsArmed)
                    or nameof(MainViewModel.BatteryVoltage) or nameof(MainViewModel.BatteryVoltage2))
            {
                RefreshRemoteReadiness();
            }
        };
        // Computes the initial remote readiness before any property has changed.
        RefreshRemoteReadiness();
    }

    /// <summary>
    /// Severity is set before text, so the severity flags are already current when a non-empty text
    /// makes HasFlashResult show the overlay.
    /// </summary>
    private void SetFlashResult(FlashResultSeverity severity, string text)
    {
        FlashResultSeverity = severity;
        FlashResultText = text;
    }

    private void ClearFlashResult() => SetFlashResult(FlashResultSeverity.None, "");

    /// <summary>
    /// Public and raised by hand in OnIsRemoteFlashingChanged, because it is a computed property
    /// rather than an observable field.
    /// </summary>
    public bool CanSelectFirmware =>
        FirmwareSelectionPolicy.CanSelectFile(IsFlashing, IsRemoteFlashing);

    /// <summary>
    /// Also depends on MainViewModel.IsConnected, whose changes the constructor's handler forwards.
    /// </summary>
    private bool CanFlashFirmware =>
        FirmwareSelectionPolicy.CanFlashOverUsb(HasFirmwareFile, IsFlashing, IsRemoteFlashing,
            _mainViewModel.IsConnected, IsFlashCompleted);

    /// <summary>
    /// Browse for a local .apj to flash over USB or send to the phone.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectFirmware))]
    private async Task SelectFirmwareFile()
    {
        // Without a picker callback the command does nothing.
        if (_mainViewModel.OpenApjPickerAsync == null)
            return;

        try
        {
            // A null or empty result means the dialog was dismissed, and the current file stays
            // selected.
            var path = await _mainViewModel.OpenApjPickerAsync();
            if (string.IsNullOrEmpty(path))
                return;

            FirmwareFilePath = path;
            FirmwareFileName = Path.GetFileName(path);
            // A new file unlocks the completed state and clears the previous result overlay.
            IsFlashCompleted = false;
            ClearFlashResult();
            try
            {
                // Parsed only for the log line. A file that fails to parse stays selected;
                // FlashFirmware's flashability check refuses it later because loading throws
                // there.
                var local = ApjFirmware.Load(path);
                FirmwareLog = $"Selected {FirmwareFileName}\n  board_id={local.BoardId}, size={local.Image.Length:N0} bytes";
            }
            catch (Exception parseEx)
            {
                FirmwareLog = $"Selected {FirmwareFileName}\n  (could not parse: {parseEx.Message})";
            }
        }
        catch (Exception ex)
        {
            // Errors from the picker land here; parse errors are reported separately by the inner
            // catch.
            FirmwareLog = "Failed to open file: " + ex.Message;
        }
    }

    /// <summary>
    /// Flashes the selected .apj over USB: reboots the board into its bootloader when needed, uploads the image,
    /// then briefly watches the first boot messages.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFlashFirmware))]
    private async Task FlashFirmware()
    {
        // Synchronous re-entrancy guard. The button's CanExecute also blocks a second click, but a stray second
        // invocation must never start a SECOND flash on the same port.
        if (IsFlashing) return;
        if (string.IsNullOrEmpty(FirmwareFilePath))
            return;

        // Refuse while the aircraft is armed: STM32 bootloader has no OS/app interlock,
        // so erasing/writing flash with motors live is bricking-risk-with-spinning-props.
        if (_mainViewModel.IsConnected && _mainViewModel.IsArmed)
        {
            // The status text doubles as the overlay text, so the two read the same.
            FlashStatusText = "거부됨 — 기체가 ARMED 상태입니다. 디스암 후 다시 시도하세요.";
            FirmwareLog = "Refused: the vehicle is ARMED. Disarm before flashing firmware.";
            SetFlashResult(FlashResultSeverity.Failure, FlashStatusText);
            return;
        }

        // Refuse files that must not be flashed over USB.
        try
        {
            // A load failure and a non-flashable file both end in the catch below, which refuses
            // the flash before anything on the board is touched.
            FirmwareUploader.EnsureFlashableOverUsb(ApjFirmware.Load(FirmwareFilePath));
        }
        catch (Exception guardEx)
        {
            FlashStatusText = "플래싱 불가 (Cannot flash this file)";
            FirmwareLog = "Refused: " + guardEx.Message;
            SetFlashResult(FlashResultSeverity.Failure, FlashStatusText + "\n" + guardEx.Message);
            return;
        }

        // Flashing the same firmware again gains nothing, and a failed write would leave the board without a
        // valid image — so ask first.
        if (IsSameFirmwareAsBoard(out var boardHash) && _mainViewModel.ShowConfirmAsync != null)
        {
            // Asked only when the board's reported git hash and the file's hash agree over their
            // common prefix. Without a confirm callback the flash proceeds without asking.
            var reuploadOk = await _mainViewModel.ShowConfirmAsync(
                "동일한 펌웨어 (Same firmware)",
                $"보드에 이미 동일한 펌웨어가 설치되어 있습니다 (git {boardHash}).\n\n" +
                "그래도 업로드하시겠습니까?",
                "업로드 (Upload)");
            if (!reuploadOk)
                return;
        }

        ClearFlashResult();

        // From here on, the finally block below restores IsFlashing, the cancel flags and the
        // token source on every exit path.
        IsFlashing = true;
        IsCancelRequested = false;
        _eraseStarted = false;
        // A new token source for each flash; CancelFlash reads _flashCts to cancel it.
        _flashCts = new CancellationTokenSource();
        var flashToken = _flashCts.Token;
        FlashProgress = 0;
        EraseProgress = 0;
        IsEraseIndeterminate = false;
        FlashStatusText = "Initializing…";
        IsFlashProgressIndeterminate = false;
        FirmwareLog = "";

        // Per-flash log file — every progress/info/error line from this flash is appended here so we have
        // a trail to inspect when something goes wrong. One file per flash attempt, kept across runs.
        string flashLogPath = "";
        try
        {
            var logDir = GetFlashLogDir();
            Directory.CreateDirectory(logDir);
            // Names follow firmware_flash_yyyyMMdd_HHmmss.log in local time, the pattern
            // CleanupOldFlashLogs deletes by.
            flashLogPath = Path.Combine(logDir, $"firmware_flash_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(flashLogPath, $"[{DateTime.Now:HH:mm:ss}] === Firmware flash started ===\n");
        }
        catch { flashLogPath = ""; }

        // Each line goes to both the on-screen log and the on-disk flash log.
        void AppendFlashLine(string line)
        {
            // An empty path means the log file could not be created, so lines go to the screen
            // only.
            if (!string.IsNullOrEmpty(flashLogPath))
            {
                try { File.AppendAllText(flashLogPath, $"[{DateTime.Now:HH:mm:ss}] {line}\n"); }
                catch { /* best effort */ }
            }
            // Posted to the UI thread because uploader callbacks can arrive on background threads.
            // Each post reads FirmwareLog when it runs, so lines appear in posting order.
            Dispatcher.UIThread.Post(() =>
                FirmwareLog = string.IsNullOrEmpty(FirmwareLog) ? line : FirmwareLog + "\n" + line);
        }

        // Created on the UI thread, so Progress<T> delivers each report back there. Values: -2
        // means waiting for the bootloader, -1 means erase has begun, anything else is programming
        // progress from 0 to 1.
        var progress = new Progress<double>(p =>
        {
            if (p == -2)
            {
                // Waiting for the bootloader.
                FlashStatusText = "부트로더 대기 중…";
                IsFlashProgressIndeterminate = true;
                return;
            }
            // The first -1 also sets _eraseStarted through StartEraseIndicator, which switches the
            // cancel and failure handling to the "board won't boot" messages.
            if (p == -1)
            {
                // Erase phase: animate the erase bar until programming reports real progress.
                FlashStatusText = "플래싱 대기 중…";
                IsFlashProgressIndeterminate = true;
                StartEraseIndicator();
                return;
            }
            // The first real value ends the erase ramp at 100%. Later values call
            // StopEraseIndicator again, which keeps the bar at 1.0.
            FlashStatusText = "플래싱 중…";
            IsFlashProgressIndeterminate = false;
            StopEraseIndicator(success: true);
            FlashProgress = p;
        });

        try
        {
            try
            {
                AppendFlashLine("GCS X " + (AppVersionInfo.PublishedVersion ?? AppVersionInfo.AssemblyVersion));
            }
            catch { /* version read is cosmetic */ }
            try
            {
                AppendFlashLine("Available ports: " + string.Join(", ", _mainViewModel.MavLinkService.GetAvailablePorts()));
            }
            catch { /* port enumeration is diagnostic */ }

            // Identify an autopilot port by CONTENT (MAVLink presence / SLCAN identity) rather
            // than the "MAVLink" word in the friendly name.
            var apPort = await Task.Run(AutoDetectArduPilotPort);
            // The detected port can be null; the probes and FlashAsync below accept that.
            AppendFlashLine($"IsConnected={_mainViewModel.IsConnected}, auto-detected ArduPilot port={apPort ?? "(none)"}");

            // Serial ports present just before a MAVLink reboot into the bootloader, handed to the uploader.
            string[]? portsBeforeReboot = null;

            // --- Fast Probe: is the board already in bootloader mode? ---
            // A short probe catches a board that is already in its bootloader without a MAVLink reset.
            string? alreadyInBootloader = await Task.Run(() =>
                FirmwareUploader.ProbeBootloader(apPort, 300), flashToken);

            // Non-null means a bootloader answered within the 300 ms probe, so no reboot command
            // is sent.
            if (alreadyInBootloader is not null)
            {
                AppendFlashLine($"Fast Probe: Board already in bootloader mode on {alreadyInBootloader} — uploading directly.");
            }
            else if (_mainViewModel.IsConnected)
            {
                // Connected over MAVLink: ask the autopilot to reboot into its bootloader, then release the
                // port so the uploader can open it.
                AppendFlashLine("Rebooting into bootloader via MAVLink...");
                // Snapshot of serial port names taken before the reboot and handed to FlashAsync.
                portsBeforeReboot = SerialPort.GetPortNames();
                _mainViewModel.MavLinkService.SendReboot(toBootloader: true);
                // Short pause so the reboot command goes out before the link is torn down.
                await Task.Delay(100);
                // A full release frees the serial port for the uploader to open.
                await Task.Run(() => _mainViewModel.MavLinkService.Disconnect(
                    releasePortFully: true, intentional: true));
                // Gives the board time to drop off USB and enter its bootloader before the
                // uploader starts.
                await Task.Delay(500);
            }
            else if (apPort != null)
            {
                // Not connected, but an ArduPilot port is present: wait for a heartbeat before rebooting it.
                AppendFlashLine($"Connecting to {apPort} to detect autopilot...");
                // 1.5 s heartbeat window. If the port is busy, up to three 500 ms retries come
                // before the window starts.
                bool connected = await ConnectAndWaitHeartbeatAsync(apPort, timeoutMs: 1500, log: AppendFlashLine);
                if (connected)
                {
                    // Waits after the heartbeat so arming state has time to arrive before IsArmed
                    // is read.
                    await Task.Delay(500);
                    // An armed board is disconnected without a full release, and the exception
                    // becomes a failure result while the board is untouched (_eraseStarted is
                    // still false).
                    if (_mainViewModel.IsArmed)
                    {
                        await Task.Run(() => _mainViewModel.MavLinkService.Disconnect(
                            releasePortFully: false, intentional: true));
                        throw new InvalidOperationException(
                            $"The vehicle on {apPort} is ARMED — not rebooting it into the bootloader. Disarm and try again.");
                    }
                    AppendFlashLine("Rebooting into bootloader via MAVLink...");
                    portsBeforeReboot = SerialPort.GetPortNames();
                    _mainViewModel.MavLinkService.SendReboot(toBootloader: true);
                    await Task.Delay(100);
                    await Task.Run(() => _mainViewModel.MavLinkService.Disconnect(releasePortFully: true, intentional: true));
                    await Task.Delay(500);
                }
                else
                {
                    // Heartbeat wait timed out — if the user actually has the board in bootloader, jump straight
                    // into upload mode instead of making them manually click Bootloader Mode first.
                    await Task.Run(() => _mainViewModel.MavLinkService.Disconnect(releasePortFully: true, intentional: true));
                    // Lets the port settle after the release before the longer bootloader probe
                    // opens it.
                    await Task.Delay(300);
                    AppendFlashLine("No MAVLink heartbeat — checking for bootloader...");
                    // A longer 1.5 s probe on the now-released port. The code goes on to
                    // FlashAsync whether or not a bootloader answered; only the log line differs.
                    string? bootloaderPort = await Task.Run(() =>
                        FirmwareUploader.ProbeBootloader(apPort, 1500), flashToken);
                    if (bootloaderPort != null)
                        AppendFlashLine($"Board in bootloader mode ({bootloaderPort}) — uploading directly.");
                    else
                        AppendFlashLine($"Entering uploader loop — please connect or re-plug the USB cable now.");
                }
            }
            else
            {
                // No active ArduPilot port (USB unplugged). Probe for a bootloader on the candidate ports.
                AppendFlashLine("No active ArduPilot port — checking for bootloader...");
                // With a null port the probe is not tied to any detected port.
                string? bootloaderPort = await Task.Run(() =>
                    FirmwareUploader.ProbeBootloader(null, 1500), flashToken);
                if (bootloaderPort != null)
                    AppendFlashLine($"Board in bootloader mode ({bootloaderPort}) — uploading directly.");
                else
                    AppendFlashLine($"Entering uploader loop — please connect the board via USB now.");
            }

            // A cancel during detection stops here, before the uploader starts. _eraseStarted is
            // still false, so the result is the "previous firmware kept" warning.
            flashToken.ThrowIfCancellationRequested();

            // A new uploader per flash; its CrcVerified is read after a successful write.
            var uploader = new FirmwareUploader();
            bool rebootDelivered;
            // A board-id mismatch is offered for override only when a confirm callback exists;
            // otherwise it falls through to the general catch as a failure.
            try
            {
                // Returns whether the reboot into the new firmware was delivered; false leads to
                // the warning branch below.
                rebootDelivered = await uploader.FlashAsync(
                    FirmwareFilePath, apPort, _mainViewModel.SelectedBaudRate, rebootToFirmware: true,
                    boardIdMismatch: false, progress: progress, log: AppendFlashLine, ct: flashToken,
                    portsBeforeReboot: portsBeforeReboot);
            }
            catch (BoardIdMismatchException boardErr) when (_mainViewModel.ShowConfirmAsync != null)
            {
                // An EXPLICIT, confirmed override — never a silent one.
                var proceed = await _mainViewModel.ShowConfirmAsync(
                    "보드 ID 불일치 (Board ID Mismatch)",
                    boardErr.Message + "\n\n이 오류를 무시하고 강제로 플래싱을 진행하시겠습니까? 잘못된 펌웨어를 업로드하면 기기가 손상(벽돌)될 수 있습니다.",
                    "강제 업로드");
                // Declining rethrows the mismatch exception, which the general catch reports as a
                // failure.
                if (!proceed)
                    throw;

                AppendFlashLine("User accepted board ID mismatch. Retrying with the mismatch allowed...");
                // Second attempt with the mismatch allowed; this time no port snapshot is passed.
                rebootDelivered = await uploader.FlashAsync(
                    FirmwareFilePath, apPort, _mainViewModel.SelectedBaudRate, rebootToFirmware: true,
                    boardIdMismatch: true, progress: progress, log: AppendFlashLine, ct: flashToken,
                    portsBeforeReboot: null);
            }

            // A write that succeeded but whose reboot was not delivered skips the post-boot
            // monitoring, because the board may still be in its bootloader.
            if (!rebootDelivered)
            {
                // The image is on the board, but the reboot didn't reach it — power-cycle and it will boot this
                // firmware. Reported as a warning, not a failure.
                FlashProgress = 1.0;
                StopEraseIndicator(success: true);
                // The same multi-device rule as the success path: the completed lock applies only
                // to single-device uploads.
                if (!MultiDeviceUpload)
                    IsFlashCompleted = true;
                FlashStatusText = "기록 완료, 재부팅 명령 전달 실패 — 보드 전원을 껐다 켜세요.";
                AppendFlashLine("Firmware written and verified, but REBOOT was not delivered. Power-cycle the board.");
                SetFlashResult(FlashResultSeverity.Warning, "기록 완료, 재부팅 명령 전달 실패 — 보드 전원을 껐다 켜세요. 보드가 아직 부트로더에 있을 수 있습니다.");
                return;
            }

            // Success path: both bars end full before the boot messages are watched.
            FlashProgress = 1.0;
            FlashStatusText = "업로드 완료 - 기체 재부팅 및 IO 펌웨어 상태 감지 중…";
            StopEraseIndicator(success: true);
            if (!MultiDeviceUpload)
                IsFlashCompleted = true; // Lock in complete state
            AppendFlashLine("Main firmware uploaded successfully.");

            // Brief auto-monitoring window on reboot to catch IO co-processor STATUSTEXT messages (PX4IO success/failure)
            await MonitorPostFlashIoStatusAsync(apPort, AppendFlashLine);

            // Set after the monitoring window, which is a 2.5 s delay, the connect time and up to
            // 6 s of waiting.
            FlashStatusText = "업로드 완료 (Upload complete)";

            // The completion screen reports whether the CRC check actually ran; CrcVerified is false when the
            // bootloader could not verify the write.
            if (uploader.CrcVerified)
                SetFlashResult(FlashResultSeverity.Success, "업로드 완료 — CRC 검증 통과");
            else
                SetFlashResult(FlashResultSeverity.Warning,
                    "업로드 완료 — 이 부트로더는 CRC 검증을 지원하지 않아 기록 내용을 확인하지 못했습니다.");
        }
        catch (OperationCanceledException)
        {
            // A false argument resets the erase bar to 0 rather than leaving it partly ramped.
            StopEraseIndicator(success: false);
            IsFlashProgressIndeterminate = false;
            // The message chosen depends only on whether the erase sentinel was ever reported
            // during this flash.
            if (_eraseStarted)
            {
                AppendFlashLine("CANCELLED after erase/programming began — the board has no valid firmware and will not boot. Re-flash it before use.");
                FlashStatusText = "취소됨 — 펌웨어 미완성. 반드시 다시 플래싱하세요.";
                SetFlashResult(FlashResultSeverity.Failure, FlashStatusText);
            }
            else
            {
                AppendFlashLine("Cancelled before erase — the board still holds its previous firmware.");
                FlashStatusText = "취소됨 (Cancelled)";
                SetFlashResult(FlashResultSeverity.Warning, "취소됨 — 보드는 기존 펌웨어를 유지합니다.");
            }
        }
        catch (Exception ex)
        {
            // Every other failure, including an armed board found during detection and a declined
            // board-id override.
            AppendFlashLine("ERROR: " + ex.Message);
            StopEraseIndicator(success: false);
            IsFlashProgressIndeterminate = false;
            if (_eraseStarted)
            {
                // Erase/programming began before this failure, so the board almost certainly has no valid
                // main firmware and WILL NOT BOOT until it is re-flashed over USB. Say so loudly.
                AppendFlashLine("FAILED after erase/programming began — the board has no valid firmware and will not boot. Re-flash it over USB before use.");
                FlashStatusText = "실패 — 펌웨어 미완성. USB로 반드시 다시 플래싱하세요.";
                SetFlashResult(FlashResultSeverity.Failure, FlashStatusText + $"\n사유: {ex.Message}");
            }
            else
            {
                FlashStatusText = "실패 (Failed) — 보드는 기존 펌웨어를 유지합니다.";
                SetFlashResult(FlashResultSeverity.Failure, FlashStatusText + $"\n사유: {ex.Message}");
            }
        }
        finally
        {
            // Runs on every exit after IsFlashing was set. The early returns above that point
            // never enter this try, so they leave these flags as they were.
            IsFlashing = false;
            IsCancelRequested = false;
            _eraseStarted = false;
            // Disposed and cleared, so a late CancelFlash sees null and returns.
            _flashCts?.Dispose();
            _flashCts = null;
        }
    }

    /// <summary>
    /// Allows one cancel request per flash; FlashFirmware's finally clears IsCancelRequested again.
    /// </summary>
    private bool CanCancelFlash => IsFlashing && !IsCancelRequested;

    /// <summary>
    /// Asks the running upload to stop. Mid-erase or mid-program is allowed but hazardous: it leaves the
    /// board's main firmware incomplete (no valid image → won't boot until re-flashed over USB), so the
    /// operator must confirm first. Before any erase/programming starts the board is untouched, so
    /// cancelling is safe and skips the confirmation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelFlash))]
    private async Task CancelFlash()
    {
        // Copied to a local because the flash's finally can null and dispose the field while the
        // dialog is awaited.
        var cts = _flashCts;
        if (cts == null || cts.IsCancellationRequested)
            return;

        // Once erase has begun, cancelling leaves the board unbootable, so confirmation is
        // required. Without a confirm callback the cancel is refused.
        if (_eraseStarted)
        {
            if (_mainViewModel.ShowConfirmAsync == null)
            {
                // The status line says why nothing happened; the flash continues.
                FlashStatusText = "지우기/기록이 시작되어 취소할 수 없습니다.";
                return;
            }

            var ok = await _mainViewModel.ShowConfirmAsync(
                "플래싱 중단 (Abort flashing)",
                "이미 플래시 지우기/기록이 시작되었습니다.\n\n" +
                "지금 중단하면 보드에 온전한 펌웨어가 없어 부팅되지 않으며, USB로 다시 플래싱해야만 복구할 수 있습니다.\n\n" +
                "그래도 중단하시겠습니까?",
                "중단 (Abort)");
            if (!ok)
                return;
        }

        // The flash may have finished while the dialog was up; nothing to cancel then.
        if (!IsFlashing)
            return;

        // Disables the Cancel button before the token fires.
        IsCancelRequested = true;
        FlashStatusText = "취소 중…";
        // The token source may have been disposed in between, which means the flash is already
        // over.
        try { cts.Cancel(); } catch (ObjectDisposedException) { /* flash already finished */ }
    }

    /// <summary>
    /// Compares the git hash the connected board last reported with the GitIdentity stored in the
    /// selected file. USB flashing and remote staging both use it to ask before sending an
    /// identical build.
    /// </summary>
    private bool IsSameFirmwareAsBoard(out string boardHash)
    {
        // Empty when the service never received a hash, in which case there is nothing to compare.
        boardHash = _mainViewModel.MavLinkService.CurrentFirmwareGitHash ?? "";
        if (string.IsNullOrEmpty(boardHash) || string.IsNullOrEmpty(FirmwareFilePath))
            return false;

        string fileHash;
        try { fileHash = ApjFirmware.Load(FirmwareFilePath).GitIdentity ?? ""; }
        catch { return false; } // unparseable file — the flash path reports that with its own message
        if (string.IsNullOrEmpty(fileHash))
            return false;

        // The file may carry a longer or shorter hash than the board reports. Compare the common prefix.
        var boardLower = boardHash.ToLowerInvariant();
        var fileLower = fileHash.ToLowerInvariant();
        // Example: board "abc1234" and file "ABC12345DEF" become "abc1234" and "abc12345def".
        // prefixLen is 7 and both start with "abc1234", so this is a match; any difference within
        // the shorter length returns false.
        int prefixLen = Math.Min(boardLower.Length, fileLower.Length);
        return prefixLen > 0 && string.CompareOrdinal(fileLower, 0, boardLower, 0, prefixLen) == 0;
    }

    /// <summary>
    /// Folder under the user's application-data directory: GcsX/settings/firmware_logs.
    /// </summary>
    private static string GetFlashLogDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GcsX", "settings", "firmware_logs");

    /// <summary>Keep only the most recent N flash logs so disk doesn't grow unbounded across many flashes.</summary>
    public void CleanupOldFlashLogs(int keep = 10)
    {
        // Sorts newest first by last write time and deletes every file after the first keep; with
        // keep = 10 and 13 logs, the 3 oldest are removed, and keep = 0 removes all. I/O errors
        // are swallowed per file and overall.
        try
        {
            var dir = GetFlashLogDir();
            if (!Directory.Exists(dir))
                return;

            // The pattern matches the names FlashFirmware creates.
            var files = new DirectoryInfo(dir).GetFiles("firmware_flash_*.log");
            foreach (var old in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(keep))
            {
                try
                {
                    old.Delete();
                }
                catch
                {
                    /* best effort */
                }
            }
        }
        catch
        {
            /* best effort */
        }
    }

    /// <summary>
    /// Locate an ArduPilot autopilot port by CONTENT (MAVLink, or an SLCAN identity), not by the port name alone.
    /// Runs on a background task because it queries native serial drivers.
    /// </summary>
    private string? AutoDetectArduPilotPort()
    {
        IReadOnlyDictionary<string, PortDescriptor> info;
        // Queries port descriptors with a true refresh flag; if the query throws, there is no
        // auto-detected port.
        try { info = App.PortInfoProvider.GetPortInfo(true); }
        catch { return null; }

        // Only ports the MAVLink service lists are considered, in the order it returns them.
        var ports = _mainViewModel.MavLinkService.GetAvailablePorts();
        // MAVLink presence ranks first: a non-SLCAN ArduPilot port wins only when no port is identifiably MAVLink.
        return ports.FirstOrDefault(p => info.TryGetValue(p, out var d) && d.IsArduPilot
                                         && d.Description?.Contains("MAVLink", StringComparison.OrdinalIgnoreCase) == true)
               ?? ports.FirstOrDefault(p => info.TryGetValue(p, out var d) && d.IsArduPilot
                                            && d.Description?.Contains("SLCAN", StringComparison.OrdinalIgnoreCase) != true);
    }

    /// <summary>
    /// Open the given ArduPilot port and return true as soon as the first MAVLink heartbeat arrives, or
    /// false on timeout. Cheap liveness check used by flash-mode auto-detection.
    /// </summary>
    private async Task<bool> ConnectAndWaitHeartbeatAsync(string port, int timeoutMs, Action<string> log)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises MavlinkSystemDetected.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSystemDetected(byte sysId, byte compId)
        {
            log($"  detected MAVLink system {sysId} (component {compId}).");
            tcs.TrySetResult(true);
        }

        // Subscribed before connecting, so a heartbeat that arrives right after the port opens is
        // not missed.
        _mainViewModel.MavLinkService.MavlinkSystemDetected += OnSystemDetected;
        bool opened = false;
        // Up to four open attempts, 500 ms apart. The fourth failure removes the handler and
        // returns false.
        for (int attempt = 1; attempt <= 4 && !opened; attempt++)
        {
            try
            {
                await Task.Run(() => _mainViewModel.MavLinkService.ConnectSerial(port, _mainViewModel.SelectedBaudRate));
                opened = true;
                log($"  {port} opened; waiting up to {timeoutMs / 1000}s for a heartbeat...");
            }
            catch (Exception ex)
            {
                if (attempt == 4)
                {
                    _mainViewModel.MavLinkService.MavlinkSystemDetected -= OnSystemDetected;
                    log($"  connect failed: {ex.Message}");
                    return false;
                }
                // Another caller may hold the port for a moment.
                log($"  port busy, retrying ({attempt}/3)...");
                await Task.Delay(500);
            }
        }

        try
        {
            // Any detected system completes the wait. The timeout starts only after the port has
            // opened.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            return completed == tcs.Task;
        }
        finally
        {
            // The handler is removed on both outcomes, so later heartbeats no longer touch this
            // task source.
            _mainViewModel.MavLinkService.MavlinkSystemDetected -= OnSystemDetected;
        }
    }

    /// <summary>
    /// Two-phase erase indicator. Phase 1: ramps the bar 0% → 99% linearly over ~EraseExpectedMs to stay in
    /// sync with the chip erase. Phase 2: the first real progress value from the uploader calls
    /// StopEraseIndicator(success: true), which snaps the bar to 100%.
    /// </summary>
    private void StartEraseIndicator()
    {
        // Marks the point after which cancelling or failing leaves the board without a bootable
        // image.
        _eraseStarted = true;
        EraseProgress = 0;
        IsEraseIndeterminate = false;
        // A repeated -1 replaces any earlier ramp instead of running two at once.
        _eraseCts?.Cancel();
        _eraseCts?.Dispose();
        _eraseCts = new CancellationTokenSource();
        var token = _eraseCts.Token;
        _ = Task.Run(async () =>
        {
            // 100 steps with the defaults; the loop runs for i = 0 through 99.
            double steps = EraseExpectedMs / (double)EraseTickMs;
            double increment = EraseCap / steps;
            for (int i = 0; i < steps; i++)
            {
                // Cancellation during the wait ends the loop quietly.
                try { await Task.Delay(EraseTickMs, token); }
                catch (OperationCanceledException) { break; }
                if (token.IsCancellationRequested) return;
                // The token check inside the post drops ticks queued just before
                // StopEraseIndicator ran, so a late tick cannot move the bar after it was set to
                // 1.0 or 0.
                Dispatcher.UIThread.Post(() =>
                {
                    if (token.IsCancellationRequested) return;
                    // Math.Min keeps accumulated floating-point error from pushing the bar past
                    // the cap.
                    if (EraseProgress < EraseCap)
                        EraseProgress = Math.Min(EraseCap, EraseProgress + increment);
                });
            }
        }, token);
    }

    /// <summary>
    /// Tear the erase indicator down. <paramref name="success"/> = programming actually started (snap to 100%).
    /// Failure and cancellation pass success: false, which resets the bar to 0 instead of showing a misleading 100%.
    /// </summary>
    private void StopEraseIndicator(bool success)
    {
        // Can be called repeatedly, including when no ramp is running; the null-conditional calls
        // then do nothing.
        _eraseCts?.Cancel();
        _eraseCts?.Dispose();
        _eraseCts = null;
        IsEraseIndeterminate = false;
        // true snaps to 1.0, which the progress callback relies on when the first real programming
        // value arrives.
        EraseProgress = success ? 1.0 : 0.0;
    }

        /// <summary>
        /// Briefly opens MAVLink on the autopilot port for ~6 seconds after reboot,
        /// catching early STATUSTEXT messages from the Flight Controller regarding PX4IO
        /// co-processor firmware updates or failures (e.g., "PX4IO firmware updated" or "IO co-processor failed").
        /// </summary>
    private async Task MonitorPostFlashIoStatusAsync(string? apPort, Action<string> log)
    {
        // Every failure here is logged and swallowed; the flash itself has already succeeded by
        // this point.
        try
        {
            // Give the board a moment to boot before opening the port.
            await Task.Delay(2500);

            // Auto-detect when the caller passed no port.
            apPort ??= await Task.Run(AutoDetectArduPilotPort);
            // Falls back to auto-detection when the caller passed no port; if that finds none, the
            // whole check is skipped.
            if (string.IsNullOrEmpty(apPort))
            {
                // No identifiable autopilot port — skip entirely; the operator reconnects manually to verify IO status.
                log("Post-reboot status check skipped: the autopilot port could not be identified, so no port was opened. Reconnect manually to verify the IO co-processor status.");
                return;
            }

            log($"Connecting to {apPort} to monitor post-boot STATUSTEXT / PX4IO status...");

            // Non-null local copy used by the connect lambda below.
            string portToOpen = apPort;
            // Two completion sources: whichever a matching STATUSTEXT completes first decides the
            // log line, and TrySetResult ignores later matches.
            var tcsIoOk = new TaskCompletionSource<bool>();
            var tcsIoErr = new TaskCompletionSource<string>();
            // Counts every STATUSTEXT, so an empty window can be told apart from one that held
            // only unrelated messages.
            int statusTextCount = 0;

            void OnStatusText(string msg)
            {
                // Interlocked because the handler can run on the service's receive thread while
                // the wait below reads the count with Volatile.Read.
                Interlocked.Increment(ref statusTextCount);
                log($"  [FC StatusText] {msg}");
                // Only messages that mention the IO co-processor are classified. Error words are
                // checked first, so a message containing both "failed" and "updated" counts as an
                // error.
                if (msg.Contains("PX4IO", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("IO co-processor", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("IO Thread", StringComparison.OrdinalIgnoreCase))
                {
                    if (msg.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                        msg.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
                        msg.Contains("FAULT", StringComparison.OrdinalIgnoreCase) ||
                        msg.Contains("CRC failed", StringComparison.OrdinalIgnoreCase))
                    {
                        tcsIoErr.TrySetResult(msg);
                    }
                    else if (msg.Contains("updated", StringComparison.OrdinalIgnoreCase) ||
                             msg.Contains("OK", StringComparison.OrdinalIgnoreCase))
                    {
                        tcsIoOk.TrySetResult(true);
                    }
                }
            }

            // Subscribed before connecting, so boot messages sent right after the port opens are
            // caught.
            _mainViewModel.MavLinkService.StatusTextReceived += OnStatusText;
            try
            {
                // Connects on a background task because opening the serial port blocks.
                await Task.Run(() =>
                    _mainViewModel.MavLinkService.ConnectSerial(portToOpen, _mainViewModel.SelectedBaudRate));

                // Wait up to 6s to capture STATUSTEXT / error broadcast or firmware boot traffic.
                var completed = await Task.WhenAny(tcsIoOk.Task, tcsIoErr.Task, Task.Delay(6000));

                // The error result takes precedence because it is checked first after WhenAny.
                if (completed == tcsIoErr.Task)
                {
                    var err = await tcsIoErr.Task;
                    log($"❌ [WARNING] IO Co-processor alert detected: {err}");
                }
                else if (completed == tcsIoOk.Task)
                {
                    log($"✅ [SUCCESS] IO Co-processor firmware verification passed.");
                }
                else if (Volatile.Read(ref statusTextCount) == 0)
                {
                    // Silence is NOT health — say the check could not run instead.
                    log($"  Post-reboot check: no STATUSTEXT received in 6 s — IO co-processor status unknown. Connect and confirm the board booted.");
                }
                else
                {
                    // At least one message arrived, but none of them classified the IO
                    // co-processor either way.
                    log($"  Post-reboot STATUSTEXT check complete (no IO co-processor errors among the messages received).");
                }
            }
            catch (Exception ex)
            {
                log($"  (Post-boot check: {ex.Message})");
            }
            finally
            {
                // The handler is removed before disconnecting, so messages during teardown are not
                // logged.
                _mainViewModel.MavLinkService.StatusTextReceived -= OnStatusText;
                
                // Release the port again.
                try
                {
                    // A partial release (releasePortFully: false), unlike the full release used
                    // before the bootloader reboot.
                    await Task.Run(() => _mainViewModel.MavLinkService.Disconnect(
                        releasePortFully: false, intentional: true));
                }
                catch (Exception) { }
            }
        }
        catch (Exception ex)
        {
            // Catches failures of the initial delay or the port auto-detection, which happen
            // outside the inner try.
            log($"  (Post-boot monitoring skipped: {ex.Message})");
        }
    }

    // ===================== Online firmware list =====================

    private static bool MatchesChannel(ApFirmwareInfo f, string channel) =>
        ApFirmwareSelection.MatchesChannel(f, channel);

    /// <summary>
    /// Filter applied to the merged list before any selector is filled.
    /// </summary>
    private static bool IsSelectableRelease(ApFirmwareInfo f) =>
        ApFirmwareSelection.IsSelectableRelease(f);

    /// <summary>
    /// Lets the view show a single busy state for both the manifest load and the download.
    /// </summary>
    public bool IsOnlineBusy => IsLoadingManifest || IsDownloadingFirmware;

    /// <summary>
    /// Blocked during any flash and while the manifest or a download is in progress.
    /// </summary>
    private bool CanLoadOnlineFirmware =>
        !IsFlashing && !IsRemoteFlashing && !IsLoadingManifest && !IsDownloadingFirmware;

    private bool CanDownloadFirmware =>
        FirmwareSelectionPolicy.CanDownload(SelectedFirmware != null, IsFlashing, IsRemoteFlashing,
            IsLoadingManifest, IsDownloadingFirmware);

    [RelayCommand(CanExecute = nameof(CanLoadOnlineFirmware))]
    private Task LoadOnlineFirmwareAsync() => LoadManifestAsync(force: true);

    /// <summary>
    /// First-time load without forcing a refresh; it does nothing once the list is loaded or while
    /// a load is running.
    /// </summary>
    public Task EnsureManifestLoadedAsync()
    {
        if (!ManifestLoaded && !IsLoadingManifest)
            return LoadManifestAsync(force: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetches two lists: the official manifest is awaited first and shown as soon as it arrives
    /// while the company list is still loading, then the merged list is applied again with the
    /// selection kept. The generation check drops the results of a load that a newer load has
    /// overtaken.
    /// </summary>
    private async Task LoadManifestAsync(bool force)
    {
        // Re-entrancy guard: a call during the official-manifest phase returns at once.
        if (IsLoadingManifest)
            return;

        IsLoadingManifest = true;
        // Captured before any await so this load can tell later whether a newer one started.
        int generation = ++_loadGeneration;
        OnlineStatusText = force
            ? "펌웨어 목록 갱신 중…"
            : _apFirmware.HasCachedManifest ? "저장된 펌웨어 목록 불러오는 중…" : "펌웨어 목록 다운로드 중…";

        // Started before the official fetch is awaited, so the two requests overlap.
        var companyTask = _apFirmware.GetCompanyFirmwareAsync(force, default);
        string? officialError = null;
        bool shownWithoutCompany = false;
        try
        {
            try
            {
                _officialFirmware = await _apFirmware.GetFirmwareAsync(force, default);
            }
            catch (Exception ex)
            {
                officialError = ex.Message;
            }

            // Show the official list right away if the company builds are still on their way.
            if (officialError == null && !companyTask.IsCompleted)
            {
                // First apply does not preserve the selection, so the connected vehicle's group,
                // "Copter" or the first group is chosen.
                ApplyFirmwareList(preserveSelection: false);
                shownWithoutCompany = true;
                OnlineStatusText = $"{_allFirmware.Count}개 펌웨어 로드됨. DorteBex 빌드 확인 중…";
            }
        }
        finally
        {
            // Cleared once the official part is done, even while companyTask is still pending. A
            // second forced load can then start and bump the generation.
            IsLoadingManifest = false;
        }

        string? companyError = null;
        try
        {
            _companyFirmware = await companyTask;
        }
        catch (Exception ex)
        {
            companyError = ex.Message;
        }

        // A newer load started meanwhile; it owns the list now.
        if (generation != _loadGeneration)
            return;

        // Both lists are null only if no load has ever succeeded; a failed refresh after an
        // earlier success keeps showing the earlier lists.
        if (_officialFirmware == null && _companyFirmware == null)
        {
            OnlineStatusText = $"목록 로드 실패: {officialError} / DorteBex: {companyError}";
            return;
        }

        bool officialOk = officialError == null;
        bool companyOk = companyError == null;
        // Cases: company list ok → apply, keeping the selection if the list was already shown or
        // the official fetch failed; company failed but official ok and not shown yet → apply
        // fresh; company failed after the early show → leave the shown list as it is.
        if (companyOk || (officialOk && !shownWithoutCompany))
            ApplyFirmwareList(shownWithoutCompany || !officialOk);

        // A download in progress owns the status line, so the summary is not shown over it.
        if (IsDownloadingFirmware)
            return;

        // Example: official ok and 3 company builds gives "… (DorteBex 3개 포함)"; a company failure
        // puts its error message in that spot instead.
        string companyNote = !companyOk
            ? "DorteBex 빌드 목록 실패: " + companyError
            : $"DorteBex {_companyFirmware?.Count ?? 0}개 포함";
        OnlineStatusText = officialOk
            ? $"{_allFirmware.Count}개 펌웨어 로드됨 ({companyNote}). 기체/릴리스/보드를 선택하세요."
            : $"공식 목록 로드 실패: {officialError}. {_allFirmware.Count}개 펌웨어 표시 중 ({companyNote}).";
    }

    /// <summary>
    /// Rebuilds everything derived from the two source lists. preserveSelection keeps the
    /// operator's vehicle and board when they still exist in the new list.
    /// </summary>
    private void ApplyFirmwareList(bool preserveSelection)
    {
        var previousVehicle = SelectedVehicleType;
        var previousBoard = SelectedBoard;

        // The merged list is filtered to selectable releases once, and every selector reads from
        // this result.
        _allFirmware = CompanyFirmwareCatalog.Merge(_officialFirmware, _companyFirmware)
            .Where(IsSelectableRelease)
            .ToList();

        // Guard so selection-change callbacks do not rebuild boards while VehicleTypes is half
        // filled.
        _isPopulating = true;
        VehicleTypes.Clear();
        foreach (var vehicle in _allFirmware
                     .Select(f => f.VehicleGroup)
                     .Where(v => !string.IsNullOrWhiteSpace(v))
                     .Distinct()
                     .OrderBy(v => v))
        {
            VehicleTypes.Add(vehicle);
        }
        _isPopulating = false;
        // Set before selecting a vehicle, so the board rebuild below is no longer skipped.
        ManifestLoaded = true;

        // The connected vehicle's MAV_TYPE is mapped to a group name, but only while telemetry is
        // connected.
        var connectedGroup = _mainViewModel.IsConnected
            ? ApFirmwareSelection.VehicleGroupFor((MAVLink.MAV_TYPE)_mainViewModel.MavLinkService.VehicleType)
            : null;

        // Order of choice: the previous vehicle (when preserving and it still exists), then the
        // connected vehicle's group, then "Copter", then the first group, or null when there are
        // none.
        SelectedVehicleType = preserveSelection && previousVehicle != null && VehicleTypes.Contains(previousVehicle)
            ? previousVehicle
            : connectedGroup != null && VehicleTypes.Contains(connectedGroup)
                ? connectedGroup
                : VehicleTypes.Contains("Copter") ? "Copter" : VehicleTypes.FirstOrDefault();

        // Called explicitly because assigning SelectedVehicleType its current value raises no
        // change callback.
        RebuildBoards();
        // RebuildBoards selects the first board; the previous board is restored only when
        // preserving and it is still in the list.
        if (preserveSelection && previousBoard != null && SelectedBoard != previousBoard && Boards.Contains(previousBoard))
            SelectedBoard = previousBoard;
    }

    private void RebuildBoards()
    {
        // Skipped during a bulk refill and before the first manifest is applied.
        if (_isPopulating || !ManifestLoaded)
            return;

        // Platforms for the selected vehicle and channel, with blanks dropped, duplicates removed
        // and a case-insensitive sort.
        var boards = _allFirmware
            .Where(f => f.VehicleGroup == SelectedVehicleType && MatchesChannel(f, SelectedReleaseType))
            .Select(f => f.Platform)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct()
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Guard so clearing and refilling Boards, and selecting below, do not each rebuild the
        // firmware list.
        _isPopulating = true;
        Boards.Clear();
        foreach (var board in boards)
            Boards.Add(board);
        // Set under the guard, so its change callback returns early; RebuildFirmwareList runs once
        // right after.
        SelectedBoard = Boards.FirstOrDefault();
        _isPopulating = false;

        RebuildFirmwareList();
        // No board means an empty build list; the status line says so.
        if (SelectedBoard == null)
            OnlineStatusText = SelectedVehicleType + " / " + SelectedReleaseType + "에 맞는 보드가 없습니다.";
    }

    /// <summary>
    /// Refills the build list for the current vehicle, channel and board, and selects the first
    /// entry.
    /// </summary>
    private void RebuildFirmwareList()
    {
        if (_isPopulating)
            return;

        // Cleared before the early return, so builds for a different board never stay listed.
        AvailableFirmware.Clear();
        SelectedFirmware = null;
        if (!ManifestLoaded || SelectedBoard == null)
            return;

        var matching = _allFirmware.Where(f =>
            f.VehicleGroup == SelectedVehicleType && MatchesChannel(f, SelectedReleaseType) && f.Platform == SelectedBoard);
        foreach (var firmware in ApFirmwareSelection.OrderForList(matching))
            AvailableFirmware.Add(firmware);

        // null when no builds match, which disables Download.
        SelectedFirmware = AvailableFirmware.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(CanDownloadFirmware))]
    private async Task DownloadFirmwareAsync()
    {
        // Local copy, so a selection change during the download does not alter what is fetched or
        // logged.
        var firmware = SelectedFirmware;
        if (firmware == null)
            return;

        // Cancels any earlier download token before creating a new one.
        _downloadCts?.Cancel();
        _downloadCts = new CancellationTokenSource();
        IsDownloadingFirmware = true;
        DownloadProgress = 0;
        OnlineStatusText = firmware.Platform + " " + firmware.VersionStr + " 다운로드 중…";

        // Posted to the UI thread because the download service may report from any thread.
        var progress = new Progress<double>(p => Dispatcher.UIThread.Post(() => DownloadProgress = p));
        try
        {
            var path = await _apFirmware.DownloadAsync(firmware, progress, _downloadCts.Token);
            // The downloaded file becomes the selected firmware, just as with Browse; the
            // path-change hook refreshes remote readiness.
            FirmwareFilePath = path;
            FirmwareFileName = Path.GetFileName(path);
            IsFlashCompleted = false;
            ClearFlashResult();
            OnlineStatusText = "다운로드 완료: " + FirmwareFileName + ". 아래 'Upload Firmware' 로 플래싱하거나, 원격 굽기의 'Send to phone' 으로 보내세요.";
            try
            {
                var downloaded = ApjFirmware.Load(path);
                FirmwareLog = $"Downloaded {FirmwareFileName}\n  board_id={downloaded.BoardId}, size={downloaded.Image.Length:N0} bytes";
            }
            catch (Exception parseEx)
            {
                FirmwareLog = $"Downloaded {FirmwareFileName}\n  (could not parse: {parseEx.Message})";
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled download leaves the previously selected file in place.
            OnlineStatusText = "다운로드가 취소되었습니다.";
        }
        catch (Exception ex)
        {
            OnlineStatusText = "다운로드 실패: " + ex.Message;
        }
        finally
        {
            // Clearing this re-enables the online commands and, through its change hook, refreshes
            // remote readiness.
            IsDownloadingFirmware = false;
        }
    }

    // ===================== Remote flashing through the relay =====================

    public bool HasRemoteDisabledReason => !string.IsNullOrEmpty(RemoteDisabledReason);
    public bool HasRemoteWaitingFor => !string.IsNullOrEmpty(RemoteWaitingFor);
    public bool HasRemoteSendSummary => !string.IsNullOrEmpty(RemoteSendSummary);

    /// <summary>
    /// Stored on MainViewModel. Changing it discards the last probe answer, refreshes readiness and
    /// restarts polling for the new device.
    /// </summary>
    public string RemoteDeviceCode
    {
        get => _mainViewModel.RelayDeviceCode;
        set
        {
            if (_mainViewModel.RelayDeviceCode == value)
                return;
            _mainViewModel.RelayDeviceCode = value;
            OnPropertyChanged(nameof(RemoteDeviceCode));
            // Reset first, so the readiness check does not show the old device's answers before
            // the new probe replies.
            ResetProbe();
            RefreshRemoteReadiness();
            RestartStatusProbe();
        }
    }

    /// <summary>
    /// Stored on MainViewModel like the device code, and invalidates the probe in the same way.
    /// </summary>
    public string RelayBaseUrl
    {
        get => _mainViewModel.RelayBaseUrl;
        set
        {
            if (_mainViewModel.RelayBaseUrl == value)
                return;
            _mainViewModel.RelayBaseUrl = value;
            OnPropertyChanged(nameof(RelayBaseUrl));
            ResetProbe();
            RefreshRemoteReadiness();
            RestartStatusProbe();
        }
    }

    /// <summary>
    /// One progress area serves both USB and remote flashing.
    /// </summary>
    public bool ShowFlashProgress => IsFlashing || IsRemoteFlashing;

    public string RemoteTelemetryGapNotice =>
        "원격 굽기 중에는 기체 텔레메트리가 끊깁니다 — 고장이 아니라 정상입니다. 기체가 부트로더로 재부팅되면 MAVLink 는 굽는 동안(수 분) 나오지 않습니다. 그동안에도 릴레이 TCP 연결은 끊지 않고 유지하며, 진행 상태는 폰이 릴레이에 보고하는 값으로 계속 표시됩니다. 굽기가 끝나면 기체가 새 펌웨어로 재부팅하고 텔레메트리는 저절로 돌아옵니다 — 다시 연결할 필요 없습니다. 그때까지 케이블을 뽑거나 전원을 내리지 마세요.";

    /// <summary>
    /// Recomputes the remote panel: first the blocker text that gates Send to phone, then the list
    /// of phone and vehicle conditions still unmet. Called from property hooks, the probe loop and
    /// the background .apj parse.
    /// </summary>
    public void RefreshRemoteReadiness()
    {
        // Also starts a background parse when a new file is selected.
        var (pendingName, pendingBytes) = UpdateRemoteSendPreview();

        var inputs = new RemoteFlashReadiness.Inputs
        {
            IsRemoteFlashing = IsRemoteFlashing,
            IsLocalFlashing = IsFlashing,
            IsDownloading = IsDownloadingFirmware,
            HasFirmwareFile = HasFirmwareFile,
            PendingUploadName = pendingName,
            PendingUploadBytes = pendingBytes,
            DeviceCode = RemoteDeviceCode,
            RelayBaseUrl = RelayBaseUrl,
            IsVehicleArmed = _mainViewModel.IsConnected && _mainViewModel.IsArmed,
        };
        // A null from Blocker means nothing blocks; it is stored as empty so
        // HasRemoteDisabledReason turns false.
        RemoteDisabledReason = RemoteFlashReadiness.Blocker(in inputs) ?? "";

        // Uses the higher of the two battery readings.
        var conditions = new RemoteFlashReadiness.RemoteConditions
        {
            PhoneStatusKnown = _probeAnswered,
            DeviceRegistered = _probeDeviceRegistered,
            PhoneOnControlChannel = _probePhoneOnControl,
            ProbeError = _probeError,
            HasTelemetry = _mainViewModel.IsConnected,
            IsArmed = _mainViewModel.IsArmed,
            BatteryVolts = Math.Max(_mainViewModel.BatteryVoltage, _mainViewModel.BatteryVoltage2),
            IsRemoteFlashing = IsRemoteFlashing,
        };
        // An empty list clears the text, which hides the waiting section.
        var waiting = RemoteFlashReadiness.WaitingFor(in conditions);
        RemoteWaitingFor = waiting.Count == 0 ? "" : string.Join("\n", waiting);

        // Raised by hand because CanStageRemoteFirmware depends on RemoteDisabledReason, which has
        // no NotifyCanExecuteChangedFor.
        StageRemoteFirmwareCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns the file name and cached byte count for the readiness check; the size is 0 until the
    /// background parse posts back.
    /// </summary>
    private (string? Name, long Bytes) UpdateRemoteSendPreview()
    {
        var path = FirmwareFilePath;
        if (string.IsNullOrEmpty(path))
        {
            // Clearing the cache key means reselecting the same path parses it again.
            _apjFactsPath = null;
            RemoteSendSummary = "";
            return (null, 0);
        }

        EnsureApjFacts(path);
        RemoteSendSummary = "보낼 것 (will send): " + Path.GetFileName(path) + "\n" + ApjFactsLine();
        return (Path.GetFileName(path), _apjFactsBytes);
    }

    /// <summary>Reads board id and size of the .apj in the background; the result refreshes the readiness panel.</summary>
    private void EnsureApjFacts(string path)
    {
        // Same path: keep the cached facts, including a parse still pending.
        if (_apjFactsPath == path)
            return;

        _apjFactsPath = path;
        _apjFactsBoardId = null;
        _apjFactsBytes = 0;
        _apjFactsError = null;
        // The summary shows a reading notice until the result posts back.
        _apjFactsLoading = true;

        // File reads run on the thread pool, and the result is posted back to the UI thread where
        // these fields are written.
        Task.Run<(int? BoardId, long Bytes, string? Error)>(() =>
        {
            try
            {
                // Size is read before parsing, so the byte count still shows when parsing fails.
                long bytes = new FileInfo(path).Length;
                return (ApjFirmware.Load(path).BoardId, bytes, null);
            }
            catch (Exception ex)
            {
                long bytes = 0;
                try { bytes = new FileInfo(path).Length; } catch { /* size is cosmetic */ }
                return (null, bytes, ex.Message);
            }
        }).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            // A different file was selected meanwhile.
            if (_apjFactsPath != path)
                return;
            // Applied only if this path is still the current one, as the check above ensures.
            _apjFactsLoading = false;
            _apjFactsBoardId = t.Result.BoardId;
            _apjFactsBytes = t.Result.Bytes;
            _apjFactsError = t.Result.Error;
            // Refreshes with the new facts. The nested EnsureApjFacts call sees the same path and
            // returns, so this does not loop.
            RefreshRemoteReadiness();
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Shows one of three states: reading, a parse error, or board id and size.
    /// </summary>
    private string ApjFactsLine()
    {
        if (_apjFactsLoading)
            return "  (.apj 를 읽는 중…)";
        if (_apjFactsError != null)
            return "  ⚠ .apj 를 파싱할 수 없습니다: " + _apjFactsError;
        // Invariant culture. For example, 1,572,864 bytes formats as "1,572,864 B (1.50 MB)".
        return string.Format(CultureInfo.InvariantCulture,
            "  board_id={0}, {1:N0} B ({2:F2} MB) — board_id 는 폰만 부트로더에서 검증할 수 있습니다.",
            _apjFactsBoardId, _apjFactsBytes, _apjFactsBytes / 1024d / 1024d);
    }

    private void ResetProbe()
    {
        _probeAnswered = false;
        _probeDeviceRegistered = false;
        _probePhoneOnControl = false;
        _probeError = null;
    }

    /// <summary>
    /// Only one probe loop runs at a time, because the old token is cancelled first. A new one
    /// starts only when the panel is open, no remote flash is running, the device code is valid and
    /// the relay URL parses.
    /// </summary>
    private void RestartStatusProbe()
    {
        var previous = _probeCts;
        _probeCts = null;
        if (previous != null)
        {
            // The old loop sees the cancellation at its next await or check and returns without
            // writing results.
            try { previous.Cancel(); } catch (ObjectDisposedException) { }
        }

        if (!IsRemotePanelOpen || IsRemoteFlashing)
            return;
        if (!RelayStageRequest.IsValidDeviceCode(RemoteDeviceCode))
            return;
        if (!RelayEndpoint.TryCreate(RelayBaseUrl, out var endpoint) || endpoint == null)
            return;

        var cts = new CancellationTokenSource();
        _probeCts = cts;
        // Trimmed copy, so the loop keeps polling the device it started with; editing the code
        // restarts the probe anyway.
        var device = RemoteDeviceCode.Trim();
        // Fire-and-forget. Request failures are caught inside the loop and become a probe error.
        _ = ProbeStatusLoopAsync(endpoint, device, cts.Token);
    }

    /// <summary>Polls the relay for the phone's status while the remote panel is open.</summary>
    private async Task ProbeStatusLoopAsync(RelayEndpoint endpoint, string device, CancellationToken ct)
    {
        // The client is disposed when the loop exits.
        using var client = new RelayFirmwareClient(endpoint, null);
        while (!ct.IsCancellationRequested)
        {
            RelayDeviceStatus? status = null;
            string? error = null;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, where the probe
                // fields and RemoteState are written.
                status = await client.GetDeviceStatusAsync(device, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // A cancel that arrives alongside a failed request still wins, so a replaced loop
            // never writes stale results.
            if (ct.IsCancellationRequested)
                return;

            _probeAnswered = true;
            _probeError = error;
            // Registered means the relay answered with a status object; an error counts as neither
            // registered nor live.
            _probeDeviceRegistered = error == null && status != null;
            _probePhoneOnControl = error == null && (status?.ControlLive ?? false);
            // The probe and the watch both write RemoteState, and RestartStatusProbe keeps the
            // probe stopped while a remote flash runs.
            RemoteState = status?.Firmware?.State ?? "";
            RefreshRemoteReadiness();

            try
            {
                await Task.Delay(ProbeInterval, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Enabled exactly when the readiness check reports no blocker.
    /// </summary>
    private bool CanStageRemoteFirmware => !HasRemoteDisabledReason;

    [RelayCommand(CanExecute = nameof(CanStageRemoteFirmware))]
    private async Task StageRemoteFirmware()
    {
        // Posts each line to the UI thread, so it works from any thread.
        void Log(string line) =>
            Dispatcher.UIThread.Post(() =>
                FirmwareLog = string.IsNullOrEmpty(FirmwareLog) ? line : FirmwareLog + "\n" + line);

        // Guards against a second invocation beyond what CanExecute blocks.
        if (IsRemoteFlashing || IsFlashing)
            return;

        // A blank code returns before any state is changed.
        var device = (RemoteDeviceCode ?? "").Trim();
        if (device.Length == 0)
            return;

        // The same arming rule as USB flashing, but checked only while telemetry is connected; the
        // phone repeats its own checks anyway.
        if (_mainViewModel.IsConnected && _mainViewModel.IsArmed)
        {
            RemoteStatusText = "기체에 시동이 걸려 있습니다 — 비행 중이거나 시동 상태인 기체에는 펌웨어를 보내지 않습니다. 착륙해 시동을 끈 뒤에 보내세요.";
            return;
        }

        // From here every exit goes through the finally, which clears IsRemoteFlashing and settles
        // the silence hold.
        IsRemoteFlashing = true;
        RemoteState = "";
        FlashProgress = 0;
        IsFlashProgressIndeterminate = true;
        FlashStatusText = "릴레이에 업로드 준비 중…";
        _remoteCts = new CancellationTokenSource();
        var ct = _remoteCts.Token;
        // Stays GaveUp unless the watch returns something else, so early returns and exceptions
        // take the settle path in the finally.
        var outcome = RemoteWatchOutcome.GaveUp;
        string? transferId = null;
        Log("NOTE: 굽는 동안 기체 텔레메트리는 끊깁니다 (부트로더에는 MAVLink 가 없습니다). 릴레이 연결은 그대로 두고 진행 상태는 폰이 보고하는 값으로 계속 표시합니다. 끝나면 기체가 새 펌웨어로 재부팅하며 텔레메트리는 저절로 돌아옵니다.");

        RelayFirmwareClient? client = null;
        try
        {
            var path = FirmwareFilePath ?? "";
            if (string.IsNullOrEmpty(path))
            {
                Log("Nothing to send: the FIRMWARE FILE box is empty. Use Browse… or Download first.");
                RemoteStatusText = "보낼 펌웨어가 없습니다 — 'Browse…' 로 .apj 를 고르거나, 위 온라인 목록에서 'Download' 로 내려받으세요. FIRMWARE FILE 에 있는 파일이 그대로 전송됩니다.";
                return;
            }

            Log("Sending the selected firmware file: " + FirmwareFileName);
            // The whole file is read into memory, and these same bytes are parsed, checksummed and
            // uploaded.
            var image = await Task.Run(() => File.ReadAllBytes(path), ct).ConfigureAwait(true);

            // The phone refuses images larger than 4 MiB.
            if (image.Length > 4 * 1024 * 1024)
            {
                // For example, a 5,000,000-byte file is over the 4,194,304-byte limit and is never
                // sent.
                var oversize = RemoteFlashReadiness.BlockedOversizeForPhone(Path.GetFileName(path), image.Length);
                Log(oversize);
                RemoteStatusText = oversize;
                FlashStatusText = "전송하지 않았습니다 — 크기 초과";
                IsFlashProgressIndeterminate = false;
                return;
            }

            // Loading throws for an invalid .apj, which ends in the general catch before anything
            // is uploaded.
            var apj = await Task.Run(() => ApjFirmware.Load(image), ct).ConfigureAwait(true);
            // zlib-form CRC-32 of the exact upload bytes, sent in the metadata.
            var crc = ZlibCrc32.Hex(image);
            // Create may adjust the name for the relay; the log below shows both names when it
            // did.
            var meta = RelayStageRequest.Create(device, Path.GetFileName(path), image.Length, crc);
            Log("Remote flash: " + meta.Name);
            Log($"  board_id={apj.BoardId}, image={apj.Image.Length:N0} B, upload={image.Length:N0} B, crc32(zlib)={crc}");
            if (meta.NameWasSanitized)
                Log($"  (name adjusted for the relay charset: '{meta.OriginalName}' → '{meta.Name}')");
            Log("  target device: " + device);
            Log("  NOTE: board_id cannot be checked from here — it only comes from the bootloader, which the phone reaches. The phone re-runs every refusal (board id, armed, not-USB, no telemetry) and a person there must approve before anything is written.");

            // The same prompt as for USB flashing, but it compares with whichever board last
            // reported a hash to this app.
            if (IsSameFirmwareAsBoard(out var boardHash) && _mainViewModel.ShowConfirmAsync != null)
            {
                var sendOk = await _mainViewModel.ShowConfirmAsync(
                    "동일한 펌웨어 (Same firmware)",
                    "마지막으로 연결된 보드에 이미 동일한 펌웨어가 있었습니다 (git " + boardHash + ").\n\n그래도 원격으로 전송하시겠습니까?",
                    "전송 (Send)");
                if (!sendOk)
                {
                    Log("Cancelled before upload — the same firmware is already on the board.");
                    RemoteStatusText = "취소됨 (동일 펌웨어).";
                    return;
                }
            }

            // Endpoint built from MainViewModel's relay settings at send time.
            client = new RelayFirmwareClient(_mainViewModel.BuildRelayEndpoint(), null);
            FlashStatusText = $"릴레이로 업로드 중… ({image.Length / 1024d:N0} KB)";
            RemoteStatusText = "업로드 중…";
            // Uploads the image with its metadata; the reply says whether the phone is listening
            // and whether an earlier staged image was replaced.
            var staged = await client.StageAsync(meta, image, ct).ConfigureAwait(true);
            transferId = staged.TransferId;
            Log($"  staged: transferId={staged.TransferId}, controlConnected={staged.ControlConnected}, replaced={staged.Replaced}");
            // Printed only when the relay returned an expiry time.
            if (staged.ExpiresUtc is { } expires)
                Log($"  staging expires {expires:HH:mm:ss} UTC (10 min from upload; the clock stops once bytes start flowing).");
            if (!string.IsNullOrWhiteSpace(staged.Detail))
                Log("  " + staged.Detail);
            if (staged.Replaced)
                Log("  NOTE: this replaced an image that was already staged for that device.");
            if (!staged.ControlConnected)
                Log("  The phone is not on the control channel yet. The image waits on the relay — ask the person in the field to open GCS Mate. It expires 10 minutes after upload.");

            // The wording depends on whether the phone is already on the control channel.
            RemoteStatusText = staged.ControlConnected
                ? "릴레이에 저장됨 — 폰에서 승인해 주세요."
                : "릴레이에 저장됨 — 현장에서 앱을 실행해야 전송이 시작됩니다.";

            // Waits here until the transfer ends, is superseded, the watch gives up, or _remoteCts
            // is cancelled by the operator.
            outcome = await WatchRemoteFlashAsync(client, device, transferId, Log, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Only the local watch stopped; the staged image and the phone keep going.
            Log("Remote flash watch stopped by the operator. The relay/phone side is unaffected unless 'Cancel on relay' was used.");
            FlashStatusText = "중단됨 (Stopped watching)";
            IsFlashProgressIndeterminate = false;
        }
        catch (RelayFirmwareException ex)
        {
            Log("ERROR " + ex.Message);
            RemoteStatusText = ex.Message;
            FlashStatusText = "원격 굽기 실패";
            IsFlashProgressIndeterminate = false;
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex.Message);
            RemoteStatusText = "실패: " + ex.Message;
            FlashStatusText = "원격 굽기 실패";
            IsFlashProgressIndeterminate = false;
        }
        finally
        {
            // Disposed here; the later settle loop builds its own client.
            client?.Dispose();
            IsRemoteFlashing = false;
            _remoteCts?.Dispose();
            _remoteCts = null;

            // Keep the link watchdog quiet until the board is back, depending on how the watch ended.
            var hold = _flashSilenceHold;
            // Cleared before handing the hold off, so the next remote flash starts without one.
            _flashSilenceHold = null;
            if (hold != null)
            {
                // Terminal: wait for telemetry to return. Superseded: this image is no longer the
                // transfer being watched, so the silence ends now. Anything else: the board may
                // still be in its bootloader, so keep polling the relay.
                if (outcome == RemoteWatchOutcome.Terminal)
                    _ = ReleaseSilenceHoldWhenTelemetryReturnsAsync(hold, Log);
                else if (outcome == RemoteWatchOutcome.Superseded)
                    hold.Dispose();
                else
                    _ = ReleaseSilenceHoldWhenFlashSettlesAsync(hold, device, transferId, Log);
            }
        }
    }

    /// <summary>
    /// Silences the link watchdog while the phone has the board in its bootloader, and turns it back on when the
    /// relay reports the board is no longer down for the flash.
    /// </summary>
    private void UpdateFlashSilenceHold(RelayFirmwareStatus? fw, Action<string> log)
    {
        // Cases: board down for the flash → take a hold once; state "done" → take one if none is
        // held, to cover the reboot; any other non-final state → drop the hold. A final failure
        // state keeps an existing hold for StageRemoteFirmware's finally.
        if (RemoteFlashWatchPolicy.IsBoardDownForFlash(fw))
        {
            if (_flashSilenceHold != null)
                return;
            _flashSilenceHold = _mainViewModel.MavLinkService.ExpectSilence("remote firmware flash");
            log("  폰이 기체를 부트로더로 내렸습니다 — 지금부터 텔레메트리 끊김은 정상이며 링크 감시를 멈춥니다.");
            return;
        }

        // "done" is final too, but the board still has to reboot, so the watchdog stays quiet.
        if (fw is not null && fw.State == "done")
        {
            _flashSilenceHold ??= _mainViewModel.MavLinkService.ExpectSilence("remote firmware flash (reboot)");
            return;
        }

        // Nothing to drop when no hold is held, and final states leave the hold to the caller.
        if ((fw is not null && fw.IsTerminal) || _flashSilenceHold == null)
            return;

        // Dropping the hold turns the watchdog back on at once.
        _flashSilenceHold.Dispose();
        _flashSilenceHold = null;
        log("  상태가 '" + (fw?.State ?? "(없음)") + "' 로 돌아왔습니다 — 기체가 부트로더에 있지 않으므로 링크 감시를 다시 켭니다.");
    }

    /// <summary>
    /// Used when the watch stopped without a final state. Polls until telemetry returns, the relay
    /// shows the board is no longer down or the transfer was superseded, the link closes, or
    /// HoldSettleMax passes; a final report hands the hold to the telemetry-return wait instead of
    /// disposing it.
    /// </summary>
    private async Task ReleaseSilenceHoldWhenFlashSettlesAsync(IDisposable hold, string device, string? transferId, Action<string> log)
    {
        // Tells the finally not to dispose a hold that another loop now owns.
        bool handedOff = false;
        try
        {
            log($"  기체가 아직 부트로더에 있을 수 있어 링크 감시를 바로 켜지 않습니다 — " +
                $"폰이 결과를 보고할 때까지 (최대 {RemoteFlashWatchPolicy.HoldSettleMax.TotalMinutes:F0}분) 릴레이 상태를 계속 확인합니다.");

            using var client = new RelayFirmwareClient(_mainViewModel.BuildRelayEndpoint(), null);
            var service = _mainViewModel.MavLinkService;
            var deadline = DateTime.UtcNow + RemoteFlashWatchPolicy.HoldSettleMax;
            while (DateTime.UtcNow < deadline)
            {
                // A closed link has no watchdog to silence, so the finally releases the hold.
                if (!service.IsConnected)
                    return;

                // A recent vehicle packet means the board is running firmware again.
                if (service.SinceLastVehiclePacket < TelemetryBackWindow)
                {
                    log("  텔레메트리가 돌아왔습니다 — 링크 감시를 다시 켭니다.");
                    return;
                }

                RelayDeviceStatus? status = null;
                try
                {
                    // No token: this loop is bounded by its deadline. Only RelayFirmwareException
                    // counts as transient; other exceptions end the loop through the outer catch.
                    status = await client.GetDeviceStatusAsync(device, CancellationToken.None).ConfigureAwait(true);
                }
                catch (RelayFirmwareException)
                {
                    // Relay unreachable for now; try again next round.
                }

                if (status != null)
                {
                    var fw = status.Firmware;
                    // The hold can end if another transfer took the slot or the relay says the
                    // board is not down for a flash.
                    if (RemoteFlashWatchPolicy.IsSupersededBy(transferId, fw) || !RemoteFlashWatchPolicy.IsBoardDownForFlash(fw))
                    {
                        // A final state for our own transfer still needs the reboot to finish, so
                        // the hold moves to the telemetry wait.
                        if (fw is not null && fw.IsTerminal && !RemoteFlashWatchPolicy.IsSupersededBy(transferId, fw))
                        {
                            log("  폰이 '" + fw.State + "' 를 보고했습니다 — 기체 재부팅을 기다린 뒤 링크 감시를 다시 켭니다.");
                            handedOff = true;
                            _ = ReleaseSilenceHoldWhenTelemetryReturnsAsync(hold, log);
                            return;
                        }

                        log("  릴레이 상태 '" + (fw?.State ?? "(없음)") + "' — 기체가 부트로더에 있지 않으므로 링크 감시를 다시 켭니다.");
                        return;
                    }
                }

                // Waits between relay polls for the policy's poll interval.
                await Task.Delay(RemoteFlashWatchPolicy.PollInterval).ConfigureAwait(true);
            }

            log($"  {RemoteFlashWatchPolicy.HoldSettleMax.TotalMinutes:F0}분 동안 굽기가 끝나지 않았습니다 — " +
                "링크 감시를 다시 켭니다. 현장에서 기체·폰 상태를 확인하세요.");
        }
        catch (Exception ex)
        {
            log("  (link hold settle: " + ex.Message + ")");
        }
        finally
        {
            if (!handedOff)
                hold.Dispose();
        }
    }

    /// <summary>
    /// Waits up to PostFlashQuietGrace, checking once a second, for vehicle packets after a final
    /// remote result, and disposes the hold on every exit.
    /// </summary>
    private async Task ReleaseSilenceHoldWhenTelemetryReturnsAsync(IDisposable hold, Action<string> log)
    {
        try
        {
            var deadline = DateTime.UtcNow + PostFlashQuietGrace;
            var service = _mainViewModel.MavLinkService;
            while (DateTime.UtcNow < deadline)
            {
                // With the link closed there is nothing left to wait for.
                if (!service.IsConnected)
                    return;

                // For example, a packet 1.2 s ago is inside the 3 s window and counts as telemetry
                // having returned.
                if (service.SinceLastVehiclePacket < TelemetryBackWindow)
                {
                    log("텔레메트리가 돌아왔습니다 — 기체가 재부팅을 마쳤습니다. 연결은 유지된 상태입니다.");
                    return;
                }

                // One-second polling, so the grace period is checked about 120 times.
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(true);
            }

            log($"기체가 {PostFlashQuietGrace.TotalSeconds:F0}초 안에 텔레메트리를 재개하지 않았습니다 — " +
                "링크 감시를 다시 켭니다. 현장에서 기체 상태를 확인하세요.");
        }
        catch (Exception ex)
        {
            log("  (post-flash link watch: " + ex.Message + ")");
        }
        finally
        {
            // Turns the link watchdog back on in every case.
            hold.Dispose();
        }
    }

    /// <summary>
    /// Polls the relay for the phone's progress on this transfer until it ends, is replaced by another upload,
    /// or the watch gives up.
    /// </summary>
    private async Task<RemoteWatchOutcome> WatchRemoteFlashAsync(RelayFirmwareClient client, string device, string? transferId,
        Action<string> log, CancellationToken ct)
    {
        // Lines are logged only when ChangeKey differs, so identical polls do not flood the log.
        string lastKey = "";
        string lastPhase = "";
        // Elapsed time and the run of errors feed RemoteFlashWatchPolicy.Evaluate, which decides
        // when to stop.
        var started = DateTime.UtcNow;
        int consecutiveErrors = 0;

        while (!ct.IsCancellationRequested)
        {
            // Checked before every poll; any other Evaluate result falls through and the watch
            // continues.
            switch (RemoteFlashWatchPolicy.Evaluate(DateTime.UtcNow - started, consecutiveErrors))
            {
                case RemoteWatchStop.Timeout:
                    log($"Stopped watching after {RemoteFlashWatchPolicy.WatchTimeout.TotalMinutes:F0} minutes. " +
                        "The phone may still be working — check the monitoring page.");
                    FlashStatusText = "감시 시간 초과 — 모니터링 페이지에서 확인하세요.";
                    IsFlashProgressIndeterminate = false;
                    return RemoteWatchOutcome.GaveUp;

                case RemoteWatchStop.RelayUnreachable:
                    log($"  Giving up on polling — the relay has not answered {consecutiveErrors} times running. " +
                        "The phone may still be flashing; check the monitoring page.");
                    FlashStatusText = "릴레이 상태를 읽을 수 없습니다.";
                    IsFlashProgressIndeterminate = false;
                    return RemoteWatchOutcome.GaveUp;
            }

            RelayDeviceStatus? status = null;
            try
            {
                status = await client.GetDeviceStatusAsync(device, ct).ConfigureAwait(true);
                // Any successful answer resets the run of failures.
                consecutiveErrors = 0;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to StageRemoteFirmware, which logs it as the operator
                // stopping the watch.
                throw;
            }
            catch (RelayFirmwareException ex)
            {
                consecutiveErrors++;
                // Logs the 1st failure and every 10th (10, 20, …) to keep the log short.
                if (consecutiveErrors == 1 || consecutiveErrors % 10 == 0)
                    log($"  (status poll failed {consecutiveErrors}x: {ex.Message})");
            }

            if (status != null)
            {
                var fw = status.Firmware;
                // Checked first, so nothing from a newer upload is applied to this screen's
                // progress or silence hold.
                if (RemoteFlashWatchPolicy.IsSupersededBy(transferId, fw))
                {
                    log($"Remote flash SUPERSEDED: the relay now holds transferId={fw?.TransferId} " +
                        $"(ours was {transferId}) — another upload replaced this one. Stopped watching; " +
                        "nothing reported from here on is about the image sent from this screen.");
                    RemoteState = "";
                    RemoteStatusText = "다른 업로드로 대체됨 — 이 화면에서 보낸 이미지는 더 이상 진행되지 않습니다.";
                    FlashStatusText = "다른 업로드로 대체됨";
                    IsFlashProgressIndeterminate = false;
                    return RemoteWatchOutcome.Superseded;
                }

                // Takes or drops the watchdog silence according to the current relay state.
                UpdateFlashSilenceHold(fw, log);

                var key = RelayFlashProgress.ChangeKey(fw);
                if (key != lastKey)
                {
                    lastKey = key;
                    if (fw != null)
                        log(RelayFlashProgress.LogLine(fw));
                }

                // The value may be the -2/-1 sentinels or a fraction from 0 to 1;
                // ApplyRemoteProgress interprets it.
                var (progress, text) = RelayFlashProgress.Describe(fw, status.ControlLive);
                ApplyRemoteProgress(progress, text);
                RemoteState = fw?.State ?? "";
                RemoteStatusText = text;

                // The retry warning is logged once when the phase changes, not on every poll.
                var phase = fw?.Phase ?? "";
                if (phase != lastPhase)
                {
                    lastPhase = phase;
                    if (fw is not null && fw.IsAwaitingHumanRetry)
                        log("  VERIFY FAILED — not finished. The board is still in the bootloader with an unverified image; someone at the aircraft must press '다시 쓰기' on the phone. Do not power the vehicle down.");
                }

                // Any final state ends the watch; done and failed only differ in the messages.
                if (fw is not null && fw.IsTerminal)
                {
                    if (fw.State == "done")
                    {
                        FlashProgress = 1.0;
                        IsFlashProgressIndeterminate = false;
                        log("Remote flash reported DONE by the phone (written and verified on the board).");
                        FlashStatusText = "원격 굽기 완료 — 기체가 정상 부팅하는지 확인하세요.";
                    }
                    else
                    {
                        IsFlashProgressIndeterminate = false;
                        log("Remote flash FAILED: reason=" + (fw.Reason ?? "(none)") +
                            (string.IsNullOrWhiteSpace(fw.Error) ? "" : ", error=" + fw.Error));
                        log(FailureAdvice(fw.Reason));
                        FlashStatusText = "원격 굽기 실패: " + (fw.Reason ?? "(사유 없음)");
                    }
                    // Covers both done and failed; the caller's finally then waits for telemetry.
                    return RemoteWatchOutcome.Terminal;
                }
            }

            // The delay honours the token, so an operator stop ends the wait at once.
            await Task.Delay(RemoteFlashWatchPolicy.PollInterval, ct).ConfigureAwait(true);
        }

        // The loop only ends on cancellation, so this throws and the caller's cancel handler runs.
        ct.ThrowIfCancellationRequested();
        return RemoteWatchOutcome.GaveUp;
    }

    /// <summary>
    /// Same sentinels as the USB progress callback: -2 and -1 show an indeterminate bar and leave
    /// FlashProgress unchanged.
    /// </summary>
    private void ApplyRemoteProgress(double sentinel, string text)
    {
        FlashStatusText = text;
        if (sentinel == -2 || sentinel == -1)
        {
            IsFlashProgressIndeterminate = true;
            return;
        }
        IsFlashProgressIndeterminate = false;
        FlashProgress = sentinel;
    }

    /// <summary>
    /// Maps the relay's failure reason codes to operator advice; a null or unknown code gets the
    /// generic hint.
    /// </summary>
    private static string FailureAdvice(string? reason) => reason switch
    {
        "checksum" => "  → 전송 중 손상되었습니다. 다시 전송하세요.",
        "size" => "  → 받은 바이트 수가 맞지 않습니다. 다시 전송하세요.",
        "parse" => "  → 폰이 .apj 를 파싱하지 못했습니다. 다른 이미지를 내려받아 다시 시도하세요.",
        "board-id" => "  → 보드 ID 가 다릅니다. 이 기체에 맞는 보드용 펌웨어를 고르세요 (원격에서는 미리 확인할 수 없고, 폰만 부트로더에서 읽을 수 있습니다).",
        "armed" => "  → 기체에 시동이 걸려 있습니다. 시동을 끄고 다시 시도하세요.",
        "no-usb" => "  → 폰이 USB 로 연결되어 있지 않습니다. 블루투스/네트워크로는 굽지 않습니다.",
        "no-telemetry" => "  → 폰이 기체 상태를 모릅니다. 모르는 것은 안전이 아니므로 거부되었습니다. 링크를 확인하고 다시 시도하세요.",
        "declined" => "  → 현장에서 승인하지 않았습니다.",
        "expired" => "  → 승인 기한(업로드 후 10분)이 지났습니다. 다시 전송하세요.",
        "busy" => "  → 폰이 다른 작업 중입니다. 끝난 뒤 다시 시도하세요.",
        "storage" => "  → 폰에 저장 공간이 없습니다.",
        "cancelled" => "  → 운영자가 취소했습니다.",
        "replaced" => "  → 같은 기기에 더 새 이미지가 올라와 교체되었습니다.",
        "read-failed" => "  → 릴레이가 자기 디스크의 이미지를 읽지 못했습니다. 다시 전송하세요.",
        "flash-failed" => "  → 기록 중 실패했습니다. 보드가 부트로더에 남아 있을 수 있으니 현장에서 폰의 '다시 쓰기'로 복구해야 합니다.",
        _ => "  → 사유를 알 수 없습니다. 모니터링 페이지의 이벤트를 확인하세요.",
    };

    /// <summary>
    /// Available for the whole remote operation, including while only the watch runs.
    /// </summary>
    private bool CanCancelRemoteFirmware => IsRemoteFlashing;

    /// <summary>
    /// Discards the image staged on the relay. Once the phone has received it (or is writing it) the relay holds
    /// no copy any more, so only the person at the phone can stop it; the watch here is stopped either way.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelRemoteFirmware))]
    private async Task CancelRemoteFirmware()
    {
        void Log(string line) =>
            Dispatcher.UIThread.Post(() =>
                FirmwareLog = string.IsNullOrEmpty(FirmwareLog) ? line : FirmwareLog + "\n" + line);

        // Captured so the watch can still be stopped after StageRemoteFirmware's finally clears
        // the field.
        var watch = _remoteCts;
        var device = RemoteDeviceCode.Trim();

        // Once the phone holds the image, the relay has no copy to discard, so only the local
        // watch is stopped.
        var state = RemoteState;
        if (state == "delivered" || state == "flashing")
        {
            var why = RemoteState == "flashing"
                ? "폰이 이미 기체에 쓰는 중입니다. 릴레이에는 사본이 없어 여기서 중단할 수 없습니다 — 지금 중단하면 보드에 온전한 펌웨어가 없으므로, 현장에서 폰으로 처리해야 합니다."
                : "폰이 이미 이미지를 받았고 승인 대기 중입니다. 릴레이에는 사본이 없으므로 현장에서 폰의 승인 알림을 '거절'해야 취소됩니다.";
            Log("Cannot cancel from here: " + why);
            RemoteStatusText = why;
            try { watch?.Cancel(); } catch (ObjectDisposedException) { }
            return;
        }

        // Without a confirm callback the discard goes ahead without asking.
        if (_mainViewModel.ShowConfirmAsync != null)
        {
            var ok = await _mainViewModel.ShowConfirmAsync(
                "원격 펌웨어 취소 (Cancel remote firmware)",
                "릴레이에 대기 중인 '" + device + "' 의 펌웨어를 폐기합니다.\n\n기체에는 아무것도 쓰이지 않았으므로 안전하게 취소할 수 있습니다.\n\n계속하시겠습니까?",
                "취소 (Discard)");
            if (!ok)
                return;
        }

        RelayFirmwareClient? client = null;
        try
        {
            client = new RelayFirmwareClient(_mainViewModel.BuildRelayEndpoint(), null);
            // Uses no token, so stopping the watch cannot abort the cancel request itself.
            await client.CancelAsync(device, CancellationToken.None).ConfigureAwait(true);
            Log("Cancelled on the relay: the staged image for " + device + " was discarded.");
            RemoteStatusText = "릴레이에서 취소되었습니다.";
            FlashStatusText = "취소됨 (Cancelled)";
        }
        catch (RelayFirmwareException ex)
        {
            Log("Cancel failed: " + ex.Message);
            RemoteStatusText = ex.Message;
        }
        catch (Exception ex)
        {
            Log("Cancel failed: " + ex.Message);
            RemoteStatusText = "취소 실패: " + ex.Message;
        }
        finally
        {
            client?.Dispose();
            IsFlashProgressIndeterminate = false;
            // Whether the relay cancel succeeded or failed, the watch stops, and
            // StageRemoteFirmware then logs the stop.
            try { watch?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Any new path, from Browse or Download, re-evaluates the send preview and the blocker.
    /// </summary>
    partial void OnFirmwareFilePathChanged(string value) => RefreshRemoteReadiness();

    /// <summary>
    /// A local flash also blocks the online commands and the remote send, so all three are
    /// re-evaluated.
    /// </summary>
    partial void OnIsFlashingChanged(bool value)
    {
        LoadOnlineFirmwareCommand.NotifyCanExecuteChanged();
        DownloadFirmwareCommand.NotifyCanExecuteChanged();
        RefreshRemoteReadiness();
    }

    /// <summary>
    /// A vehicle or channel change rebuilds the boards, which in turn rebuilds the build list.
    /// </summary>
    partial void OnSelectedVehicleTypeChanged(string? value) => RebuildBoards();

    partial void OnSelectedReleaseTypeChanged(string value) => RebuildBoards();

    /// <summary>
    /// A board change rebuilds only the build list.
    /// </summary>
    partial void OnSelectedBoardChanged(string? value) => RebuildFirmwareList();

    partial void OnIsDownloadingFirmwareChanged(bool value) => RefreshRemoteReadiness();

    /// <summary>
    /// The probe stops while a remote flash runs, because RestartStatusProbe returns early then,
    /// and restarts once the flash ends.
    /// </summary>
    partial void OnIsRemoteFlashingChanged(bool value)
    {
        LoadOnlineFirmwareCommand.NotifyCanExecuteChanged();
        DownloadFirmwareCommand.NotifyCanExecuteChanged();
        SelectFirmwareFileCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSelectFirmware));
        RefreshRemoteReadiness();
        RestartStatusProbe();
    }

    /// <summary>
    /// Closing the panel cancels the probe; opening it starts a fresh one.
    /// </summary>
    partial void OnIsRemotePanelOpenChanged(bool value)
    {
        RefreshRemoteReadiness();
        RestartStatusProbe();
    }
}
