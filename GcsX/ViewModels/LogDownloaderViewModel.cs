using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using MAVLink;

namespace GcsX.ViewModels;

/// <summary>
/// DataFlash log downloader: lists the logs on the vehicle (LOG_REQUEST_LIST / LOG_ENTRY),
/// downloads them into a folder (LOG_REQUEST_DATA / LOG_DATA, re-requesting gaps), erases them,
/// converts .bin files to text .log and hands files to the log analysis window.
/// <para>
/// LOG_* packets arrive on the link's receive thread and only update the bookkeeping under a
/// lock; the commands poll that bookkeeping and update the bound state.
/// </para>
/// </summary>
public partial class LogDownloaderViewModel : ViewModelBase
{
    /// <summary>LOG_DATA carries at most this many bytes; downloads are tracked in blocks of it.</summary>
    public const int BlockSize = 90;

    private static readonly TimeSpan ListIdleTimeout = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan DataIdleTimeout = TimeSpan.FromMilliseconds(500);
    private const int MaxListRounds = 3;
    private const int MaxDataRetries = 20;

    private readonly MavLinkService _mav;
    private readonly object _gate = new();

    // Log list bookkeeping (guarded by _gate).
    private readonly Dictionary<ushort, mavlink_log_entry_t> _entries = new();
    private int _expectedLogs = -1;
    private DateTime _lastEntryUtc;

    // The download in progress (guarded by _gate).
    private Transfer? _transfer;

    private CancellationTokenSource? _cts;
    private bool _cleanedUp;

    public ObservableCollection<LogFileItemViewModel> LogFiles { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveFolderPath))]
    private string _downloadDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GcsX", "Logs");

    /// <summary>The folder box of the window; the same value as DownloadDirectory.</summary>
    public string SaveFolderPath
    {
        get => DownloadDirectory;
        set => DownloadDirectory = value;
    }

    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private double _fileProgressPercent;
    [ObservableProperty] private bool _isFileProgressVisible;
    [ObservableProperty] private string _currentFileName = "";
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string _consoleText = "";

    /// <summary>Opens a downloaded or picked log in the analysis window.</summary>
    public Func<string, Task>? OpenLogAnalysisWindowAsync { get; set; }
    /// <summary>Asks before erasing every log on the vehicle; the argument is the question.</summary>
    public Func<string, Task<bool>>? RequestEraseConfirmationAsync { get; set; }
    public Func<Task<string?>>? RequestFolderPickerAsync { get; set; }
    public Func<Task<string?>>? RequestOpenFilePickerAsync { get; set; }
    /// <summary>Asks what to do with a file that already exists in the folder.</summary>
    public Func<string, Task<OverwriteResult>>? RequestOverwriteConfirmationAsync { get; set; }

    public LogDownloaderViewModel(MavLinkService mavLinkService)
    {
        _mav = mavLinkService;
        _mav.PacketReceived += OnPacketReceived;
    }

    partial void OnDownloadDirectoryChanged(string value) => RefreshDiskState();

    // ------------------------------------------------------------------ receive thread

    private void OnPacketReceived(MAVLinkMessage packet)
    {
        if (packet.msgid != (uint)MAVLINK_MSG_ID.LOG_ENTRY && packet.msgid != (uint)MAVLINK_MSG_ID.LOG_DATA) return;
        if (!_mav.IsFromTargetAutopilot(packet.sysid, packet.compid)) return;

        if (packet.data is mavlink_log_entry_t entry)
        {
            lock (_gate)
            {
                _expectedLogs = entry.num_logs;
                // num_logs 0 comes with id 0: the vehicle has no logs.
                if (entry.num_logs > 0 && entry.id > 0) _entries[entry.id] = entry;
                _lastEntryUtc = DateTime.UtcNow;
            }
        }
        else if (packet.data is mavlink_log_data_t data)
        {
            lock (_gate)
            {
                _transfer?.Accept(data);
            }
        }
    }

    // ------------------------------------------------------------------ list

    [RelayCommand]
    private async Task RequestLogListAsync()
    {
        if (IsDownloading) return;
        if (!_mav.IsConnected)
        {
            StatusText = "Not connected";
            Log("Not connected to a vehicle.");
            return;
        }

        lock (_gate)
        {
            _entries.Clear();
            _expectedLogs = -1;
            _lastEntryUtc = DateTime.UtcNow;
        }
        LogFiles.Clear();
        StatusText = "Requesting log list...";
        Log("Requesting log list...");
        _mav.RequestLogList();

        // Waits until every announced entry is in, re-asking for the missing ids after a quiet
        // spell; a vehicle that never answers ends the wait after the first quiet spell.
        for (int round = 1; ; )
        {
            await Task.Delay(100);
            int expected;
            List<ushort> missing;
            bool idle;
            lock (_gate)
            {
                expected = _expectedLogs;
                idle = DateTime.UtcNow - _lastEntryUtc > ListIdleTimeout;
                missing = MissingIds();
            }
            if (expected == 0 || (expected > 0 && missing.Count == 0)) break;
            if (!idle) continue;
            if (expected < 0 || round >= MaxListRounds) break;
            round++;
            lock (_gate) _lastEntryUtc = DateTime.UtcNow;
            foreach (var id in missing) _mav.RequestLogList(id, id);
        }

        List<mavlink_log_entry_t> entries;
        int announced;
        lock (_gate)
        {
            entries = _entries.Values.OrderBy(e => e.id).ToList();
            announced = _expectedLogs;
        }
        foreach (var e in entries)
        {
            LogFiles.Add(new LogFileItemViewModel(e.id, e.size, e.time_utc) { FileName = FileNameFor(e.id, e.time_utc) });
        }
        RefreshDiskState();

        if (announced < 0)
        {
            StatusText = "No answer";
            Log("The vehicle did not answer the log list request.");
        }
        else
        {
            StatusText = $"{LogFiles.Count} log(s)";
            Log(announced > LogFiles.Count
                ? $"Received {LogFiles.Count} of {announced} log entries."
                : $"Found {LogFiles.Count} log(s) on the vehicle.");
        }
    }

    /// <summary>Ids 1..num_logs without an entry yet (caller holds _gate).</summary>
    private List<ushort> MissingIds() =>
        Enumerable.Range(1, Math.Max(0, _expectedLogs))
            .Select(i => (ushort)i)
            .Where(i => !_entries.ContainsKey(i))
            .ToList();

    public static string FileNameFor(ushort id, uint timeUtc)
    {
        if (timeUtc == 0) return $"log_{id}.bin";
        var t = DateTime.UnixEpoch.AddSeconds(timeUtc).ToLocalTime();
        return $"log_{id}_{t.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)}.bin";
    }

    private void RefreshDiskState()
    {
        foreach (var item in LogFiles)
        {
            var path = Path.Combine(DownloadDirectory, item.FileName);
            item.ExistsOnDisk = File.Exists(path);
        }
    }

    // ------------------------------------------------------------------ download

    [RelayCommand]
    private Task DownloadSelectedAsync() => DownloadAsync(LogFiles.Where(f => f.IsSelected).ToList());

    [RelayCommand]
    private Task DownloadAllAsync() => DownloadAsync(LogFiles.ToList());

    /// <summary>
    /// Downloads the given logs one after another into DownloadDirectory. Returns the paths of the
    /// files written.
    /// </summary>
    public async Task<List<string>> DownloadAsync(IReadOnlyList<LogFileItemViewModel> items)
    {
        var written = new List<string>();
        if (IsDownloading) return written;
        if (items.Count == 0)
        {
            StatusText = "Nothing selected";
            return written;
        }
        if (!_mav.IsConnected)
        {
            StatusText = "Not connected";
            Log("Not connected to a vehicle.");
            return written;
        }

        Directory.CreateDirectory(DownloadDirectory);
        var cts = _cts = new CancellationTokenSource();
        IsDownloading = true;
        IsFileProgressVisible = true;
        ProgressPercent = 0;
        OverwriteResult? sticky = null;
        try
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var path = Path.Combine(DownloadDirectory, item.FileName);
                if (File.Exists(path))
                {
                    var answer = sticky ?? (RequestOverwriteConfirmationAsync is { } ask
                        ? await ask(item.FileName)
                        : OverwriteResult.Overwrite);
                    if (answer is OverwriteResult.OverwriteAll or OverwriteResult.SkipAll) sticky = answer;
                    if (answer is OverwriteResult.Skip or OverwriteResult.SkipAll)
                    {
                        Log($"Skipped {item.FileName} (already in the folder).");
                        continue;
                    }
                }

                CurrentFileName = $"{item.FileName} ({i + 1}/{items.Count})";
                StatusText = $"Downloading {i + 1}/{items.Count}";
                Log($"Downloading log {item.Id} ({item.SizeText})...");
                int done = i;
                bool ok = await DownloadOneAsync(item, path, fraction =>
                {
                    FileProgressPercent = fraction * 100;
                    ProgressPercent = (done + fraction) / items.Count * 100;
                }, cts.Token);
                if (!ok)
                {
                    StatusText = "Download failed";
                    Log($"Log {item.Id}: the vehicle stopped sending data.");
                    break;
                }
                item.IsDownloaded = true;
                item.ExistsOnDisk = true;
                written.Add(path);
                Log($"Saved {path}");
            }
            if (written.Count > 0 && !cts.IsCancellationRequested) StatusText = $"Downloaded {written.Count} log(s)";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Aborted";
            Log("Download aborted.");
        }
        finally
        {
            lock (_gate) _transfer = null;
            // Ends the transfer on the vehicle, which resumes logging.
            _mav.RequestLogEnd();
            IsDownloading = false;
            IsFileProgressVisible = false;
            if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Dispose();
        }
        return written;
    }

    /// <summary>
    /// Fetches one log into a .part file, asking again for the missing part whenever the data
    /// stops, and renames it to path once every byte is in. False when the vehicle stops answering.
    /// </summary>
    private async Task<bool> DownloadOneAsync(LogFileItemViewModel item, string path, Action<double> progress, CancellationToken ct)
    {
        string part = path + ".part";
        bool complete = false;
        try
        {
            using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var transfer = new Transfer(item.Id, item.Size, file);
                lock (_gate) _transfer = transfer;
                try
                {
                    complete = await ReceiveAsync(transfer, item, progress, ct);
                }
                finally
                {
                    // Detached before the file closes, so a late LOG_DATA never writes to it.
                    lock (_gate) _transfer = null;
                }
            }
            if (complete) File.Move(part, path, overwrite: true);
            return complete;
        }
        finally
        {
            if (!complete)
            {
                try { File.Delete(part); } catch { }
            }
        }
    }

    private async Task<bool> ReceiveAsync(Transfer transfer, LogFileItemViewModel item, Action<double> progress, CancellationToken ct)
    {
        _mav.RequestLogData(item.Id, 0, item.Size);
        int retries = 0;
        long lastReceived = -1;
        while (true)
        {
            bool complete;
            long received;
            double fraction;
            TimeSpan idle;
            (uint Offset, uint Count)? gap;
            lock (_gate)
            {
                complete = transfer.IsComplete;
                received = transfer.Received;
                fraction = item.Size == 0 ? 1 : (double)received / item.Size;
                idle = DateTime.UtcNow - transfer.LastDataUtc;
                gap = complete ? null : transfer.MissingSpan();
            }
            progress(fraction);
            if (complete) return true;
            // Retries count only quiet spells in a row; any new data starts the count again.
            if (received != lastReceived) { lastReceived = received; retries = 0; }
            if (idle > DataIdleTimeout && gap is { } g)
            {
                if (++retries > MaxDataRetries) return false;
                lock (_gate) transfer.LastDataUtc = DateTime.UtcNow;
                _mav.RequestLogData(item.Id, g.Offset, g.Count);
            }
            await Task.Delay(50, ct);
        }
    }

    [RelayCommand]
    private void Abort() => _cts?.Cancel();

    /// <summary>
    /// One log being received: which 90-byte blocks are in, written straight into the file at
    /// their offset. Used under the view model's lock.
    /// </summary>
    private sealed class Transfer
    {
        private readonly ushort _id;
        private readonly uint _size;
        private readonly FileStream _file;
        private readonly bool[] _blocks;
        private int _blocksIn;

        public Transfer(ushort id, uint size, FileStream file)
        {
            _id = id;
            _size = size;
            _file = file;
            _blocks = new bool[(size + BlockSize - 1) / BlockSize];
            LastDataUtc = DateTime.UtcNow;
        }

        public long Received { get; private set; }
        public DateTime LastDataUtc { get; set; }
        public bool IsComplete => _blocksIn == _blocks.Length;

        public void Accept(mavlink_log_data_t data)
        {
            if (data.id != _id || data.count == 0 || data.ofs >= _size || data.ofs % BlockSize != 0) return;
            LastDataUtc = DateTime.UtcNow;
            int block = (int)(data.ofs / BlockSize);
            if (_blocks[block]) return;
            int count = (int)Math.Min(data.count, _size - data.ofs);
            _file.Seek(data.ofs, SeekOrigin.Begin);
            _file.Write(data.data, 0, count);
            _blocks[block] = true;
            _blocksIn++;
            Received += count;
        }

        /// <summary>
        /// The span from the first to the last missing block, as an offset and byte count: one
        /// request then refills every gap (the vehicle serves one request at a time).
        /// </summary>
        public (uint Offset, uint Count)? MissingSpan()
        {
            int first = Array.IndexOf(_blocks, false);
            if (first < 0) return null;
            int last = Array.LastIndexOf(_blocks, false);
            uint offset = (uint)first * BlockSize;
            uint stop = Math.Min(_size, (uint)(last + 1) * BlockSize);
            return (offset, stop - offset);
        }
    }

    // ------------------------------------------------------------------ other commands

    [RelayCommand]
    private async Task ClearLogsAsync()
    {
        if (IsDownloading) return;
        if (!_mav.IsConnected)
        {
            StatusText = "Not connected";
            return;
        }
        var confirm = RequestEraseConfirmationAsync;
        if (confirm is null || !await confirm("기체에 저장된 모든 로그를 삭제합니다. 되돌릴 수 없습니다. 계속하시겠습니까?"))
            return;

        _mav.RequestLogErase();
        Log("Erase requested; the vehicle may take a few seconds.");
        LogFiles.Clear();
        // The vehicle gives no reply to an erase; the list read afterwards shows the result.
        await Task.Delay(2000);
        await RequestLogListAsync();
    }

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        if (RequestFolderPickerAsync is null) return;
        var folder = await RequestFolderPickerAsync();
        if (!string.IsNullOrEmpty(folder)) DownloadDirectory = folder;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(DownloadDirectory);
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start("explorer.exe", DownloadDirectory);
            else if (OperatingSystem.IsLinux())
                System.Diagnostics.Process.Start("xdg-open", DownloadDirectory);
            else if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("open", DownloadDirectory);
        }
        catch (Exception ex)
        {
            Log("Could not open the folder: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ConvertBinToLogAsync()
    {
        if (IsDownloading || RequestOpenFilePickerAsync is null) return;
        var bin = await RequestOpenFilePickerAsync();
        if (string.IsNullOrEmpty(bin)) return;
        if (!bin.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
        {
            Log("Pick a .bin DataFlash log to convert.");
            return;
        }

        string log = Path.ChangeExtension(bin, ".log");
        IsDownloading = true;
        IsFileProgressVisible = true;
        CurrentFileName = Path.GetFileName(bin);
        StatusText = "Converting";
        try
        {
            int undecoded = await DataFlashLogConverter.ConvertBinToLogAsync(bin, log,
                p => Avalonia.Threading.Dispatcher.UIThread.Post(() => FileProgressPercent = p));
            StatusText = "Converted";
            Log(undecoded == 0 ? $"Wrote {log}" : $"Wrote {log} ({undecoded} record(s) could not be decoded)");
        }
        catch (Exception ex)
        {
            StatusText = "Conversion failed";
            Log("Conversion failed: " + ex.Message);
        }
        finally
        {
            IsDownloading = false;
            IsFileProgressVisible = false;
        }
    }

    [RelayCommand]
    private async Task AnalyzeLogAsync()
    {
        if (OpenLogAnalysisWindowAsync is null) return;
        // A selected log already in the folder opens directly; otherwise a file is picked.
        var ready = LogFiles.FirstOrDefault(f => f.IsSelected && f.ExistsOnDisk);
        string? path = ready != null ? Path.Combine(DownloadDirectory, ready.FileName)
            : RequestOpenFilePickerAsync != null ? await RequestOpenFilePickerAsync() : null;
        if (!string.IsNullOrEmpty(path)) await OpenLogAnalysisWindowAsync(path);
    }

    /// <summary>
    /// Double-click on a row: opens the log if it is in the folder, otherwise downloads it.
    /// </summary>
    public async Task DoubleClickedLogFileAsync(LogFileItemViewModel item)
    {
        var path = Path.Combine(DownloadDirectory, item.FileName);
        if (File.Exists(path))
        {
            if (OpenLogAnalysisWindowAsync != null) await OpenLogAnalysisWindowAsync(path);
            return;
        }
        await DownloadAsync(new[] { item });
    }

    /// <summary>Stops a running download and detaches from the link; the window calls it on close.</summary>
    public void Cleanup()
    {
        if (_cleanedUp) return;
        _cleanedUp = true;
        _cts?.Cancel();
        _mav.PacketReceived -= OnPacketReceived;
    }

    private void Log(string line)
    {
        var stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        ConsoleText = ConsoleText.Length == 0 ? stamped : ConsoleText + Environment.NewLine + stamped;
    }
}
