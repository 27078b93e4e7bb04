/*
 * Keeps the status-bar alert banner, the cache management commands, the theme and status-item
 * settings, and the app config file in step with the view model. UpdateActiveAlert rebuilds alert
 * candidates from live vehicle state on each call and lets ActiveAlertSelector pick one. The cache
 * commands work on CacheStore entries off the UI thread and then re-measure the list.
 * LoadAppConfig counts unfinished starts in a sentinel file, may move the config aside, and
 * applies stored values while _isConfigLoading blocks saves. SaveAppConfig groups changes behind a
 * 500 ms timer, and FlushAppConfig snapshots collections before writing and deletes the sentinel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using GcsX.ViewModels;
using GcsX.Views;
using Mapsui;
using Mapsui.Nts.Extensions;
using NetTopologySuite.Geometries;
using SkiaSharp;

using Mapsui.Projections;
using Mapsui.Tiling;
using Mapsui.Tiling.Fetcher;
using BruTile;
using BruTile.Web;

namespace GcsX.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
    {
        /// <summary>
        /// Candidate levels are 1 for a warning and 2 for a critical alert. Only a winning level of
        /// 2 turns on IsActiveAlertCritical.
        /// </summary>
        private void UpdateActiveAlert(TelemetryData t)
        {
            // 경보 후보는 매번 현재 상태로 다시 만든다. 기체 상태가 없으면 후보도 비어 활성 경보가 지워진다.
            var candidates = _activeAlertScratch;
            // The shared scratch list is cleared first so candidates from the previous update
            // never carry over into this selection.
            candidates.Clear();
            if (HasLiveVehicleState)
            {
                // Any system status alert level of 1 or more is raised as a critical candidate.
                // Its own level is not passed through.
                if (_systemStatusAlert.Level >= 1)
                    candidates.Add(new ActiveAlertItem("기체 비상 상태", 2));

                // This uses the stable battery level, not the raw one. Level 2 gets the critical
                // text and level 1 the low text, and the same number becomes the candidate level.
                if (_battery1Alarm.Level.Stable > 0)
                    candidates.Add(new ActiveAlertItem(
                        _battery1Alarm.Level.Stable == 2 ? "배터리 위험" : "배터리 부족",
                        _battery1Alarm.Level.Stable));

                // 배터리 2는 BATT2_MONITOR가 설정된(0이 아닌) 경우에만 경보에 넣는다.
                if (_parameters.TryGetValue("BATT2_MONITOR", out float batt2Monitor) && batt2Monitor != 0f
                    && _battery2Alarm.Level.Stable > 0)
                    candidates.Add(new ActiveAlertItem(
                        _battery2Alarm.Level.Stable == 2 ? "배터리 2 위험" : "배터리 2 부족",
                        _battery2Alarm.Level.Stable));

                // Being inside any airspace zone, whatever the count, adds one critical candidate.
                if (_currentAirspaceZoneIds.Count > 0)
                    candidates.Add(new ActiveAlertItem("비행금지구역", 2));

                // GPS fix alerts count only while armed. For example, a level-2 fix alert while
                // disarmed adds nothing.
                if (t.Armed && _gpsFixAlert.Level > 0)
                    candidates.Add(new ActiveAlertItem(
                        _gpsFixAlert.Level == 2 ? "GPS 상실" : "GPS 2D",
                        _gpsFixAlert.Level));

                // The threshold is inclusive. A worst variance of 0.79 adds nothing, while 0.8
                // adds a warning.
                if (HasEkfStatus && EkfWorstVariance >= 0.8)
                    candidates.Add(new ActiveAlertItem("EKF 불량", 1));

                if (HasVibration)
                {
                    // The largest axis decides. For example, X=20, Y=65 and Z=30 give 65, which
                    // passes the 60 threshold and adds a warning.
                    double vibeMax = Math.Max(Math.Max(VibrationX, VibrationY), VibrationZ);
                    if (vibeMax >= 60.0)
                        candidates.Add(new ActiveAlertItem("진동 과다", 1));
                }
            }
            // The candidate list is reduced to one text and level. When the list is empty, the
            // selected text is what clears the banner.
            var (topText, topLevel) = ActiveAlertSelector.Select(candidates);
            // 같은 값이면 갱신하지 않는다.
            if (topText != ActiveAlertText)
                ActiveAlertText = topText;
            bool topIsCritical = topLevel == 2;
            if (topIsCritical != IsActiveAlertCritical)
                IsActiveAlertCritical = topIsCritical;
        }

        /// <summary>
        /// Resets both banner properties directly, without going through candidate selection.
        /// </summary>
        private void ClearActiveAlert()
        {
            ActiveAlertText = null;
            IsActiveAlertCritical = false;
        }

        // ---- 캐시 설정 (CacheStore 위임) ----

        public async Task RefreshCacheItemsAsync()
        {
            // RefreshCacheItemsAsync and ClearEntriesAsync share IsCacheBusy, so a second refresh
            // started during a busy period returns at once.
            if (IsCacheBusy) return;
            IsCacheBusy = true;
            CacheTotalText = "계산 중…";
            try
            {
                // Enumeration and size measuring run on the thread pool. ConfigureAwait(true)
                // resumes on the caller's context, so CacheItems and the text properties are
                // changed there.
                var items = await Task.Run(() =>
                {
                    var list = new List<CacheItemViewModel>();
                    long total = 0;
                    foreach (var entry in CacheStore.Enumerate())
                    {
                        var size = CacheStore.Measure(entry);
                        // The total is the sum of every entry's Bytes. For example, entries of 3
                        // MB and 5 MB show a total of 8 MB through FormatSize.
                        total += size.Bytes;
                        list.Add(new CacheItemViewModel(entry, size));
                    }
                    return (list, total);
                }).ConfigureAwait(true);

                // The list is replaced only after every entry has been measured. A failure keeps
                // the old items and changes only the total text.
                CacheItems.Clear();
                foreach (var it in items.list) CacheItems.Add(it);
                CacheTotalText = "합계 " + CacheStore.FormatSize(items.total);
            }
            catch (Exception)
            {
                CacheTotalText = "크기를 읽지 못했습니다";
            }
            finally
            {
                IsCacheBusy = false;
            }
        }

        [RelayCommand]
        private async Task ClearCacheAsync(CacheItemViewModel? item)
        {
            if (item == null) return;
            // When no confirmation delegate is set, the item is cleared without asking.
            if (ShowConfirmAsync != null)
            {
                bool confirmed = await ShowConfirmAsync(
                    "캐시 삭제",
                    $"{item.Title} ({item.SizeText})을(를) 지웁니다.\n\n{item.Note}",
                    "삭제");
                if (!confirmed) return;
            }
            await ClearEntriesAsync(new[] { item.Entry });
        }

        [RelayCommand]
        private async Task ClearAllCachesAsync()
        {
            // Entries are split by ClearedByClearAll. Kept entries can only be deleted one by one,
            // so here they are only listed in the prompt.
            var targets = new List<CacheEntry>();
            var kept = new List<CacheEntry>();
            foreach (var i in CacheItems)
            {
                if (i.Entry.ClearedByClearAll) targets.Add(i.Entry);
                else kept.Add(i.Entry);
            }
            // With nothing eligible, no prompt is shown and nothing is deleted.
            if (targets.Count == 0) return;

            if (ShowConfirmAsync != null)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("다음 캐시를 모두 지웁니다:\n\n");
                foreach (var i in CacheItems)
                    if (i.Entry.ClearedByClearAll) sb.Append("  • ").Append(i.Title).Append("  ").Append(i.SizeText).Append('\n');
                if (kept.Count > 0)
                {
                    sb.Append("\n제외 (개별 삭제만 가능):\n");
                    foreach (var e in kept) sb.Append("  • ").Append(e.Title).Append('\n');
                }
                sb.Append("\n지도 타일은 다시 받으려면 인터넷이 필요합니다.");
                bool confirmed = await ShowConfirmAsync("캐시 모두 삭제", sb.ToString(), "모두 삭제");
                if (!confirmed) return;
            }
            // Only the eligible entries are cleared. The kept ones stay untouched.
            await ClearEntriesAsync(targets);
        }

        private async Task ClearEntriesAsync(IReadOnlyList<CacheEntry> entries)
        {
            IsCacheBusy = true;
            try
            {
                var result = await Task.Run(() =>
                {
                    // Counts are summed over all entries. A non-zero locked count means some files
                    // could not be deleted, and that picks the longer message below.
                    long freed = 0; int deleted = 0, locked = 0;
                    foreach (var e in entries)
                    {
                        var r = CacheStore.Clear(e);
                        freed += r.BytesFreed; deleted += r.FilesDeleted; locked += r.FilesLocked;
                    }
                    // 지도 타일을 지웠다면 메모리에 들고 있던 타일도 비운다.
                    if (entries.Any(e => e.Kind == CacheKind.MapTiles))
                        GcsX.Views.MapTileSource.OfflineAwareTileSource.ClearRamCache();
                    return (freed, deleted, locked);
                }).ConfigureAwait(true);

                // For example, 4 MB freed, 10 files deleted and 2 locked gives a message that also
                // reports the 2 files left behind.
                string msg = result.locked > 0
                    ? $"캐시 삭제: {CacheStore.FormatSize(result.freed)} 확보 ({result.deleted}개 파일), {result.locked}개는 사용 중이라 남았습니다."
                    : $"캐시 삭제: {CacheStore.FormatSize(result.freed)} 확보 ({result.deleted}개 파일).";
                LogCustomMavLinkMessage(msg, SeverityLevel.Info);
            }
            catch (Exception ex)
            {
                // A failure is reported through the same message log as a success, at Info
                // severity.
                LogCustomMavLinkMessage("캐시 삭제 실패: " + ex.Message, SeverityLevel.Info);
            }
            finally
            {
                // Busy is cleared before the refresh below; otherwise the refresh's busy check
                // would skip it.
                IsCacheBusy = false;
            }

            // The list is re-measured after both success and failure, so sizes reflect what is
            // actually left on disk.
            await RefreshCacheItemsAsync();
        }

        [RelayCommand]
        private void OpenCacheFolder()
        {
            // 항목과 무관하게 캐시 루트 폴더를 연다.
            try
            {
                // The directory is created first, so the shell command always gets a path that
                // exists.
                string dir = CacheStore.MapCacheDirectory;
                Directory.CreateDirectory(dir);
                // On any other OS nothing is launched. A failed launch is swallowed and not
                // reported.
                if (OperatingSystem.IsWindows())
                    Process.Start("explorer.exe", dir);
                else if (OperatingSystem.IsLinux())
                    Process.Start("xdg-open", dir);
                else if (OperatingSystem.IsMacOS())
                    Process.Start("open", dir);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These are plain auto-properties with no change notification. LoadAppConfig fills them
        /// from the stored config.
        /// </summary>
        public bool LocationDetailsPanelCollapsed { get; set; }
        public List<string>? FlightPanelOrder { get; set; }
        public double LogFlightMessageWidth { get; set; }

        /// <summary>
        /// A new endpoint is built from the current RelayBaseUrl on every call.
        /// </summary>
        public RelayEndpoint BuildRelayEndpoint() => RelayEndpoint.Create(RelayBaseUrl);

        public bool IsDarkTheme => !IsLightTheme;

        [RelayCommand]
        private void SetTheme(string? mode)
        {
            // Any value other than "Light", null included, selects the dark theme.
            IsLightTheme = mode == "Light";
        }

        /// <summary>
        /// Does nothing while Application.Current is null. Otherwise it switches the whole
        /// application's theme variant.
        /// </summary>
        public void ApplyThemeVariant(bool light)
        {
            var app = Application.Current;
            if (app != null)
                app.RequestedThemeVariant = light ? ThemeVariant.Light : ThemeVariant.Dark;
        }

        /// <summary>
        /// Labels are one point smaller than the status bar font, with a floor of 1.0. For example,
        /// 13 gives 12, and 1.5 gives 1.0.
        /// </summary>
        public double StatusBarLabelFontSize => Math.Max(1.0, StatusBarFontSize - 1.0);

        [RelayCommand]
        private void HideStatusItem(StatusItemViewModel? item)
        {
            // Only visibility changes; the item keeps its place in the order.
            if (item != null)
                item.IsVisible = false;
        }

        [RelayCommand]
        private void ResetStatusItems()
        {
            // Passing null for both the order and the hidden list rebuilds the items without
            // stored values. The save is then queued through the debounce timer.
            InitStatusItems(null, null);
            SaveAppConfig();
        }

        // 부팅 시도 횟수를 기록하는 센티널 파일. 부팅이 끝나면 지운다.
        private string StartupSentinelPath =>
            Path.Combine(GetSettingsDirectory(), "startup.pending");

        /// <summary>
        /// Set only when LoadAppConfig moved the config aside at startup. QuarantinedConfigFileName
        /// then holds the new file name.
        /// </summary>
        public bool ConfigWasQuarantined { get; private set; }
        public string? QuarantinedConfigFileName { get; private set; }
        public string? ConfigPreservedMessage { get; private set; }

        /// <summary>
        /// Raised on the UI thread with the same text stored in ConfigPreservedMessage.
        /// </summary>
        public event Action<string>? ConfigPreserved;

        // 읽지 못한 설정 파일을 .bak로 보존한다. 보존본이 이미 있으면 건드리지 않고 true, 복사 실패 시 false.
        private bool PreserveUnreadableConfig(string filePath, Exception cause)
        {
            // The backup sits next to the original with ".bak" appended, for example
            // app_config.json.bak.
            string backupPath = filePath + ".bak";
            try
            {
                // An existing backup is never replaced, so the first copy of an unreadable file
                // survives later failures.
                if (File.Exists(backupPath)) return true;
                File.Copy(filePath, backupPath, overwrite: false);
            }
            catch (Exception)
            {
                return false;
            }

            // The message is built only after the copy succeeded, so it never claims a backup that
            // failed.
            string message =
                "설정 파일(app_config.json)을 읽지 못했습니다.\n\n" +
                "원본은 " + Path.GetFileName(backupPath) + " 로 보존했고, 덮어쓰지 않았습니다.\n" +
                "즐겨찾기·RTSP 세션·NTRIP 설정이 필요하면 이 백업에서 복구하세요.\n\n" +
                "원인: " + cause.Message;
            ConfigPreservedMessage = message;
            try
            {
                // The alert is posted to the UI thread because this method also runs from a
                // background save through SaveAppConfigNow.
                Dispatcher.UIThread.Post(() =>
                {
                    try { ConfigPreserved?.Invoke(message); }
                    catch (Exception alertEx) { LogCustomMavLinkMessage("[Config] 설정 보존 알림 표시 실패: " + alertEx.Message, SeverityLevel.Error); }
                });
            }
            catch (Exception)
            {
                // 알림 실패는 보존 결과를 바꾸지 않는다.
            }
            return false;
        }

        public void MarkStartupCompletedSafe()
        {
            // Deleting the sentinel marks this launch as finished starting up. Any I/O error is
            // ignored.
            try { File.Delete(StartupSentinelPath); } catch { }
        }

        // ---- 앱 설정 영속화 ----

        private void LoadAppConfig()
        {
            // 설정 적용 중 프로퍼티 변경 통지가 SaveAppConfig로 되쓰지 않게 막는다.
            _isConfigLoading = true;
            string settingsDir = GetSettingsDirectory();
            string filePath = Path.Combine(settingsDir, "app_config.json");
            // This holds the number of unfinished starts read from the sentinel. It stays 0 when
            // there is no sentinel.
            int failureCount = 0;
            try
            {
                // A sentinel left at startup means an earlier launch never reached
                // MarkStartupCompletedSafe.
                if (File.Exists(StartupSentinelPath))
                {
                    // ShouldQuarantine decides whether the count read here is high enough to move
                    // the config out of the way.
                    failureCount = ConfigSafeBoot.ParseFailureCount(File.ReadAllText(StartupSentinelPath));
                    if (File.Exists(filePath) && ConfigSafeBoot.ShouldQuarantine(failureCount))
                    {
                        // The target name is chosen with File.Exists and the current time, so it
                        // can avoid names that already exist.
                        string quarantinePath = ConfigSafeBoot.ChooseQuarantinePath(settingsDir, File.Exists, DateTime.Now);
                        File.Move(filePath, quarantinePath);
                        ConfigWasQuarantined = true;
                        QuarantinedConfigFileName = Path.GetFileName(quarantinePath);
                        // The count is reset, so the sentinel written below starts again at 1 for
                        // the fresh defaults.
                        failureCount = 0;
                    }
                }
            }
            catch (Exception)
            {
                // 센티널/격리 I/O 실패가 기동을 막지 않는다.
            }
            try
            {
                try
                {
                    // The stored count goes up by one. For example, 0 becomes 1, so a crash before
                    // completion leaves 1 for the next start to read.
                    File.WriteAllText(StartupSentinelPath, ConfigSafeBoot.FormatSentinel(failureCount + 1));
                }
                catch (Exception)
                {
                    // 기록에 실패해도 기동은 진행한다.
                }
                if (File.Exists(filePath))
                {
                    // A backup is attempted only when a read fault is reported. A file that cannot
                    // be read leaves config null, so every setting keeps its current value.
                    if (!AppConfigStore.TryRead(filePath, out var config, out Exception? readFault) && readFault != null)
                    {
                        PreserveUnreadableConfig(filePath, readFault);
                    }
                    if (config != null)
                    {
                        // Protected secrets are unprotected before any value is copied out of the
                        // config.
                        config.UnprotectSecrets();
                        SetRecentConnections(config.RecentTcpConnections, config.RecentUdpConnections);
                        SelectedConnectionType = config.SelectedConnectionType;
                        // 마지막 포트를 기억하고, 현재 목록에 있으면 선택한다.
                        if (!string.IsNullOrEmpty(config.SelectedPort) && config.SelectedPort != "Select Port")
                        {
                            LastUsedPort = config.SelectedPort;
                            // The remembered port is selected only if it is in the current port
                            // list; otherwise it is only kept in LastUsedPort.
                            if (Ports.Any(p => p.PortName == config.SelectedPort))
                                SelectedPort = config.SelectedPort;
                        }
                        SelectedBaudRate = config.SelectedBaudRate;
                        TcpHost = config.TcpHost ?? "127.0.0.1";
                        TcpPort = config.TcpPort;
                        UdpHost = config.UdpHost ?? "127.0.0.1";
                        UdpPort = config.UdpPort;
                        UseMavLinkFtp = config.UseMavLinkFtp;
                        EnableControlPipe = config.EnableControlPipe;
                        RelayGcsToken = config.RelayGcsToken ?? string.Empty;
                        // 화면 검색·필터는 실행 간에 기억하지 않고 Show All로 시작한다.
                        SearchText = string.Empty;
                        GridSearchText = string.Empty;
                        SelectedGridFilter = "Show All";
                        LastDirectory = config.LastDirectory;
                        LogDownloadDirectory = config.LogDownloadDirectory;
                        IsKoreanLanguage = config.IsKorean;
                        IsLightTheme = config.IsLightTheme;
                        // The theme variant is applied directly here, alongside setting
                        // IsLightTheme.
                        ApplyThemeVariant(config.IsLightTheme);

                        WriteAllHotkey = config.WriteAllHotkey ?? "Ctrl+S";
                        RebootHotkey = config.RebootHotkey ?? "Ctrl+R";
                        SearchHotkey = config.SearchHotkey ?? "Ctrl+F";
                        OpenFileHotkey = config.OpenFileHotkey ?? "Ctrl+O";
                        ResetDefaultsHotkey = config.ResetDefaultsHotkey ?? "Ctrl+D";
                        InitStatusItems(config.StatusItemOrder, config.HiddenStatusItems);

                        NtripHost = config.NtripHost ?? "rts.ngii.go.kr";
                        // A port of zero or less falls back to a default. For example, a stored
                        // NtripPort of 0 becomes 2101.
                        NtripPort = config.NtripPort > 0 ? config.NtripPort : 2101;
                        NtripUsername = config.NtripUsername ?? "";
                        NtripPassword = config.NtripPassword ?? "";
                        NtripMountpoint = config.NtripMountpoint ?? "VRS-RTCM31";
                        NtripUseTls = config.NtripUseTls;
                        NtripRtcmFilter = config.NtripRtcmFilter ?? "";
                        NtripForwardEnabled = config.NtripForwardEnabled;
                        NtripForwardHost = config.NtripForwardHost ?? "127.0.0.1";
                        NtripForwardPort = config.NtripForwardPort > 0 ? config.NtripForwardPort : 13320;
                        NtripUdpInputEnabled = config.NtripUdpInputEnabled;
                        NtripUdpInputPort = config.NtripUdpInputPort > 0 ? config.NtripUdpInputPort : 13320;
                        NtripUdpInputAllowedSource = config.NtripUdpInputAllowedSource ?? "";
                        NtripAvailableMountpoints = config.NtripAvailableMountpoints ?? new List<string>();

                        RelayBaseUrl = string.IsNullOrWhiteSpace(config.RelayBaseUrl)
                            ? "https://relay-host.example/relay/"
                            : config.RelayBaseUrl;
                        RelayDeviceCode = config.RelayDeviceCode ?? "";

                        AiAgent.GcpModelId = config.GcpModelId ?? "gemini-3.5-flash";
                        AiAgent.GroqModelId = config.GroqModelId ?? "llama-3.3-70b-versatile";
                        AiAgent.ThinkingLevel = config.ThinkingLevel ?? "low";
                        AiAgent.ChatFontSize = config.ChatFontSize > 0 ? config.ChatFontSize : 13.0;
                        MavLinkFontSize = config.MavLinkFontSize > 0 ? config.MavLinkFontSize : 12.0;
                        StatusBarFontSize = config.StatusBarFontSize > 0 ? config.StatusBarFontSize : 13.0;
                        What3WordsApiKey = config.What3WordsApiKey ?? string.Empty;
                        VWorldApiKey = config.VWorldApiKey ?? string.Empty;
                        AiAgent.ApiKey = config.ApiKey ?? string.Empty;
                        AiAgent.GroqApiKey = config.GroqApiKey ?? string.Empty;
                        // A blank client id, or one equal to the listed older value, is replaced
                        // with the current default. Any other value is kept as stored.
                        AiAgent.OAuthClientId = string.IsNullOrWhiteSpace(config.OAuthClientId) || config.OAuthClientId == "<LEGACY_OAUTH_CLIENT_ID>.apps.googleusercontent.com"
                            ? "<OAUTH_CLIENT_ID>.apps.googleusercontent.com"
                            : config.OAuthClientId;
                        AiAgent.OAuthRefreshToken = config.OAuthRefreshToken ?? string.Empty;
                        AiAgent.AiProvider = config.AiProvider ?? "Google";
                        AiAgent.AisServerMode = config.AisServerMode ?? "Dev";
                        AiAgent.OpenRouterApiKey = config.OpenRouterApiKey ?? string.Empty;
                        AiAgent.OpenRouterModelId = config.OpenRouterModelId ?? "meta-llama/llama-3-8b-instruct:free";
                        AiAgent.UseDefaultOpenRouter = config.UseDefaultOpenRouter;
                        AiAgent.IsAiPanelExpanded = config.IsAiPanelExpanded;

                        UpdateSpeed = config.UpdateSpeed ?? "Normal";
                        // Applied right after UpdateSpeed is set, so the rate matches the loaded
                        // value.
                        ApplyUpdateSpeed();

                        IsLeftPanelPinned = config.IsLeftPanelPinned;
                        IsWorkspaceExpanded = config.IsWorkspaceExpanded;
                        CurrentSetupSection = config.CurrentSetupSection ?? string.Empty;
                        IsSetupExpanded = config.IsSetupExpanded;
                        IsConfigExpanded = config.IsConfigExpanded;
                        IsSetupView = config.IsSetupView;
                        IsPlanView = config.IsPlanView;
                        // The ratio must be strictly between 0 and 1. For example, 1.0 or 0
                        // becomes 0.6.
                        PlanMapSplitRatio = config.PlanMapSplitRatio > 0.0 && config.PlanMapSplitRatio < 1.0
                            ? config.PlanMapSplitRatio
                            : 0.6;
                        // The height is kept only within 50 to 450 inclusive. For example, 30
                        // becomes 150.
                        PlanElevationProfileHeight = config.PlanElevationProfileHeight is >= 50.0 and <= 450.0
                            ? config.PlanElevationProfileHeight
                            : 150.0;

                        // Widths of 50 or less are ignored and the current values stay.
                        if (config.WorkspaceSidebarWidth > 50.0) _lastWorkspaceWidth = config.WorkspaceSidebarWidth;
                        if (config.ParameterTreeColumnWidth > 50.0)
                        {
                            _lastMiddleColumnWidth = config.ParameterTreeColumnWidth;
                            MiddleColumnWidth = new GridLength(_lastMiddleColumnWidth);
                        }
                        PlanGridColumnWidths = config.PlanGridColumnWidths;
                        HardwareIdGridColumnWidths = config.HardwareIdGridColumnWidths;

                        // Flight view is restored only when neither setup nor plan view was
                        // stored. For example, IsSetupView true with IsFlightView true gives
                        // false.
                        IsFlightView = !config.IsSetupView && !config.IsPlanView && config.IsFlightView;
                        KeepHudAspectRatio = config.KeepHudAspectRatio;

                        double wheelSensitivity = config.MouseWheelSensitivity;
                        // Values from 0 to 1 are scaled to the 20-step range. For example, 0.35
                        // gives 7.
                        if (wheelSensitivity > 0 && wheelSensitivity <= 1.0)
                        {
                            MouseWheelSensitivity = (int)Math.Round(wheelSensitivity * 20.0);
                        }
                        else if (wheelSensitivity > 1.0 && wheelSensitivity <= 20.0)
                        {
                            // Values in the 1 to 20 range are rounded. For example, 12.4 gives 12.
                            MouseWheelSensitivity = (int)Math.Round(wheelSensitivity);
                        }
                        else
                        {
                            // Zero, negative values and values above 20 fall back to 7.
                            MouseWheelSensitivity = 7;
                        }

                        FlightStatusPanelHeight = config.FlightStatusPanelHeight > 0.0 ? config.FlightStatusPanelHeight : 180.0;
                        HudPanelHeight = config.HudPanelHeight > 0.0 ? config.HudPanelHeight : 200.0;
                        LocationDetailsPanelHeight = config.LocationDetailsPanelHeight > 0.0 ? config.LocationDetailsPanelHeight : 190.0;
                        LocationDetailsPanelCollapsed = config.LocationDetailsPanelCollapsed;
                        FlightPanelOrder = config.FlightPanelOrder;
                        LogFlightStripHeight = LogFlightStripLayout.Normalize(config.LogFlightStripHeight);
                        LogFlightMessageWidth = LogFlightStripLayout.NormalizeMessageWidth(config.LogFlightMessageWidth);

                        LoadFavorites(config.Favorites);

                        // The URL list is replaced rather than merged with any presets already
                        // present.
                        RtspCamera.RtspUrls.Clear();
                        if (config.RtspUrls != null)
                        {
                            foreach (var url in config.RtspUrls) RtspCamera.RtspUrls.Add(url);
                        }
                        RtspCamera.UseZeroCopyHwdec = config.UseZeroCopyHwdec;
                        RtspCamera.VideoBandHeight = config.RtspVideoBandHeight > 0 ? config.RtspVideoBandHeight : 250.0;
                        RtspCamera.SelectedRtspUrl = config.LastRtspUrl;
                        // 저장된 마지막 URL이 비어 있으면 첫 번째 프리셋으로 폴백한다.
                        if (string.IsNullOrEmpty(RtspCamera.SelectedRtspUrl) && RtspCamera.RtspUrls.Count > 0)
                        {
                            RtspCamera.SelectedRtspUrl = RtspCamera.RtspUrls[0];
                        }

                        // A stored non-empty list rebuilds the sessions, and an empty list leaves
                        // none. Only a missing list (null) creates one default session.
                        RtspCamera.Sessions.Clear();
                        if (config.RtspSessions != null && config.RtspSessions.Count > 0)
                        {
                            foreach (var s in config.RtspSessions)
                            {
                                var session = new RtspCameraSession(s.Id, s.Name, RtspCamera);
                                session.SelectedRtspUrl = s.SelectedUrl;
                                session.X = s.X;
                                session.Y = s.Y;
                                session.Width = s.Width;
                                session.Height = s.Height;
                                session.IsUndocked = s.IsUndocked;
                                RtspCamera.Sessions.Add(session);
                            }
                        }
                        else if (config.RtspSessions == null)
                        {
                            RtspCamera.AddSession();
                        }
                        // The session count changed, so the add command's enabled state is
                        // refreshed.
                        RtspCamera.AddSessionCommand.NotifyCanExecuteChanged();

                        LastSelectedParameterPath = config.LastSelectedParameterPath;
                        // Also kept in _targetSelectedParamName for restoring the parameter
                        // selection.
                        _targetSelectedParamName = config.LastSelectedParameterPath;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The flag is cleared in finally, so later saves are never blocked, even after a
                // load failure.
                _isConfigLoading = false;
            }

            // When not connected, the left panel is always opened, whatever the stored value.
            if (!IsConnected)
            {
                IsLeftPanelExpanded = true;
            }
            // AI initialization starts on the thread pool without being awaited, after all AiAgent
            // settings are assigned.
            _ = Task.Run(async () => await AiAgent.InitializeAsync());
        }

        // 저장용 스냅샷 (캡처와 저장을 분리)
        private record AppConfigSnapshot(
            List<string> StatusItemOrder,
            List<string> HiddenStatusItems,
            List<FavoriteLocation> Favorites,
            List<string> RtspUrls,
            List<RtspSessionConfig> RtspSessions,
            List<string> RecentTcpConnections,
            List<string> RecentUdpConnections);

        [RelayCommand]
        public void SaveAppConfig()
        {
            // Changes raised while loading are ignored, so applying the stored config does not
            // write it back.
            if (_isConfigLoading) return;

            // Each call restarts the timer. For example, three changes within 500 ms produce one
            // write 500 ms after the last change.
            _saveConfigPending = true;
            if (_saveConfigTimer == null)
            {
                // The timer is created on the first save. Its tick runs on the dispatcher thread,
                // so the snapshot in FlushAppConfig is captured there.
                _saveConfigTimer = new Avalonia.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                _saveConfigTimer.Tick += (_, _) => FlushAppConfig(background: true);
            }
            _saveConfigTimer.Stop();
            _saveConfigTimer.Start();
        }

        /// <summary>
        /// Writes synchronously on the calling thread without waiting for the timer.
        /// </summary>
        public void FlushAppConfig()
        {
            FlushAppConfig(background: false);
        }

        private void FlushAppConfig(bool background)
        {
            // Every flush deletes the startup sentinel, even when nothing is pending.
            MarkStartupCompletedSafe();
            _saveConfigTimer?.Stop();
            // With no pending change, nothing is captured or written.
            if (!_saveConfigPending) return;

            _saveConfigPending = false;
            // Collections are copied on the current thread before any background write, so the
            // writer never touches the live collections.
            var snapshot = CaptureAppConfigSnapshot();
            if (background)
                Task.Run(() => SaveAppConfigNow(snapshot));
            else
                SaveAppConfigNow(snapshot);
        }

        /// <summary>
        /// Each list is copied with ToList. Hidden items are those with IsVisible false, and the
        /// order follows StatusItems.
        /// </summary>
        private AppConfigSnapshot CaptureAppConfigSnapshot()
        {
            return new AppConfigSnapshot(
                StatusItems.Select(x => x.Id).ToList(),
                StatusItems.Where(x => !x.IsVisible).Select(x => x.Id).ToList(),
                Favorites.ToList(),
                RtspCamera.RtspUrls.ToList(),
                RtspCamera.Sessions.Select(s => new RtspSessionConfig
                {
                    Id = s.Id,
                    Name = s.Name,
                    SelectedUrl = s.SelectedRtspUrl,
                    IsPlaying = s.IsPlaying,
                    IsUndocked = s.IsUndocked,
                    X = s.X,
                    Y = s.Y,
                    Width = s.Width,
                    Height = s.Height
                }).ToList(),
                RecentTcpConnectionsForSave.ToList(),
                RecentUdpConnectionsForSave.ToList());
        }

        /// <summary>
        /// A failed update sets the pending flag again, so the next flush retries the write.
        /// </summary>
        private void SaveAppConfigNow(AppConfigSnapshot snapshot)
        {
            string filePath = Path.Combine(GetSettingsDirectory(), "app_config.json");
            // 읽기·수정·쓰기를 한 호출 안에서 처리한다. 실패하면 다음 저장 때 다시 시도한다.
            if (!AppConfigStore.Update(filePath, config =>
            {
            // The snapshot is merged into the config read from disk inside AppConfigStore.Update.
            // A file that cannot be read goes to PreserveUnreadableConfig.
            MergeIntoAppConfig(config, snapshot);
            }, ex => PreserveUnreadableConfig(filePath, ex)))
                _saveConfigPending = true;
        }
    }
}
