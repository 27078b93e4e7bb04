/*
 * Receives parameter values streamed from the vehicle through the MAVLink service, stores them in
 * the shared _parameters dictionary, and keeps the parameter tree, setup cards and load progress
 * in step with them. During the initial download, each value re-arms an idle timer. When the
 * stream goes quiet, OnParamLoadIdle works out which announced indices are missing and either
 * re-sends the list request or asks for small batches of single indices, until
 * FinishInitialParamLoad builds the tree and marks the load complete. After that, values update
 * tree nodes in place. A changed announced count, or an echoed optimistic write to a tree-shaping
 * parameter, schedules a debounced full re-fetch. RebuildTree builds the tree on a background task
 * from a snapshot, installs only the newest run's result, and restores expansion, selection and
 * per-board view settings kept as JSON files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    /// <summary>
    /// Handles one value together with its index and the total count the sender announced.
    /// CompletePendingWrite runs at once on the calling thread; all remaining work is posted to the
    /// UI thread, where the tree, progress and selection are touched.
    /// </summary>
    private void OnParameterReceived(string name, float value, ushort index, ushort count)
    {
        CompletePendingWrite(name, value);

        Dispatcher.UIThread.Post(() =>
        {
            // ConcurrentDictionary: lock-free write, indexer setter is one atomic op.
            _parameters[name] = value;
            // Only names that IsSuggestionParameter picks out cause the suggestion list to be
            // rebuilt.
            if (IsSuggestionParameter(name))
            {
                RefreshParameterSuggestions();
            }

            bool hadOptimisticEntry;
            // _optimisticWrites is also read under this lock by GetConfirmedParameterSnapshot. An
            // arriving value replaces any optimistic entry for its name, and whether one existed
            // decides the re-fetch case below.
            lock (_optimisticWrites)
            {
                hadOptimisticEntry = _optimisticWrites.Remove(name);
            }

            if (_isInitialParamLoadComplete)
            {
                // Both counts must be non-zero, so a value carrying count 0 never triggers this.
                // Example: known 900, a value arrives with count 950, so _knownParamCount becomes
                // 950 and a re-fetch is scheduled.
                if (count > 0 && _knownParamCount > 0 && count != _knownParamCount)
                {
                    _knownParamCount = count;
                    ScheduleParameterSetRefetch($"항목 수 {count}개로 변경");
                }
                else if (hadOptimisticEntry && IsTreeChangingParameter(name))
                {
                    // Reached only when the count is unchanged, and only for a value that answered
                    // an optimistic write, so a plain stream value of a tree-shaping name does not
                    // re-fetch.
                    ScheduleParameterSetRefetch(name);
                }
            }

            // Runs in both phases, so setup cards see values while the initial load is still
            // going.
            ApplyParameterUpdates(name, value);

            // Track which announced indices arrived so missing ones can be re-requested.
            if (count > 0 && index < count)
            {
                // Indices at or beyond count are not recorded, which keeps the gap scan in
                // OnParamLoadIdle within 0..count-1; the set ignores repeats.
                _receivedParamIndices.Add(index);
            }

            // Counts distinct names, so a repeated value does not push progress forward.
            var receivedCount = _parameters.Count;

            // Only refresh the progress readout on completion or the throttled percentage bump.
            if (!_isInitialParamLoadComplete)
            {
                // With count 900, the readout changes at 25, 50, … and at 900. With count 0,
                // receivedCount >= 0 holds, so the load finishes on the first value.
                if (receivedCount >= count || receivedCount % 25 == 0)
                {
                    LoadProgress = count > 0 ? (double)receivedCount / count : 0.0;
                    ProgressText = $"Loaded {receivedCount} / {count} parameters";
                }

                // All announced parameters arrived — finish now instead of waiting for the idle timer.
                if (receivedCount >= count)
                {
                    FinishInitialParamLoad(count);
                }
                else
                {
                    // Every arrival pushes the idle deadline back, so OnParamLoadIdle only runs
                    // after a quiet gap.
                    ArmParamLoadIdleTimer(count);
                }
            }
            else
            {
                LoadProgress = count > 0 ? (double)receivedCount / count : 0.0;
                ProgressText = $"Loaded {receivedCount} / {count} parameters";

                // A name already in the tree is updated in place; an unknown name forces a full
                // rebuild so it appears.
                var existingNode = FindNodeByFullPath(ParameterTree, name);
                if (existingNode != null)
                {
                    existingNode.UpdateValue(value);
                }
                else
                {
                    RebuildTree();
                }
                RecalculateModifiedCount();
            }

            // Skipped while _isUpdatingDetails is set; FullPath is compared case-sensitively here.
            if (SelectedNode != null && SelectedNode.FullPath == name && !_isUpdatingDetails)
            {
                SelectedNode.UpdateValue(value);
                UpdateSelectedParameterDetails(SelectedNode);
            }
        });
    }

    // Hands one value on to what shows it (drone id, compass items, radio channels, frame, flight
    // modes); each PARAM_VALUE and each value of an FTP load comes through here.
    private void ApplyParameterUpdates(string name, float value)
    {
        // All name checks in this method ignore case.
        if (string.Equals(name, "R_DRONE_ID", StringComparison.OrdinalIgnoreCase))
        {
            UpdateDroneId();
        }

        // The instance number is not parsed, so any COMPASS_ name refreshes all three compass
        // items.
        if (name.StartsWith("COMPASS_", StringComparison.OrdinalIgnoreCase))
        {
            Setup.Compass1.NotifyPropertiesChanged();
            Setup.Compass2.NotifyPropertiesChanged();
            Setup.Compass3.NotifyPropertiesChanged();
        }

        // Try live-update radio calibration cards (only when NOT capturing)
        if (!Setup.IsRadioCalRunning && name.StartsWith("RC", StringComparison.OrdinalIgnoreCase) && name.Length > 4)
        {
            // Example: "RC3_MIN" has its underscore at 3, Substring(2, 1) gives "3", so channel 3
            // takes attribute "MIN". "RC10_TRIM" yields "10". "RCMAP_ROLL" fails TryParse and
            // "RC_OPTIONS" fails underscoreIdx > 2, so both are skipped.
            int underscoreIdx = name.IndexOf('_');
            if (underscoreIdx > 2)
            {
                if (int.TryParse(name.Substring(2, underscoreIdx - 2), out int chIdx) && chIdx >= 1 && chIdx <= 16)
                {
                    var ch = Setup.RadioChannels.FirstOrDefault(c => c.ChannelIndex == chIdx);
                    if (ch != null)
                    {
                        var attr = name.Substring(underscoreIdx + 1);
                        // The clamp keeps the ushort cast in range, and the cast drops the
                        // fraction: 1100.7 becomes 1100.
                        ushort clampedVal = (ushort)Math.Clamp(value, 0, 3000);
                        if (string.Equals(attr, "MIN", StringComparison.OrdinalIgnoreCase))
                            ch.MinVal = clampedVal;
                        else if (string.Equals(attr, "MAX", StringComparison.OrdinalIgnoreCase))
                            ch.MaxVal = clampedVal;
                        else if (string.Equals(attr, "TRIM", StringComparison.OrdinalIgnoreCase))
                            ch.TrimVal = clampedVal;
                    }
                }
            }
        }

        if (string.Equals(name, "FRAME_CLASS", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "FRAME_TYPE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "FRAME", StringComparison.OrdinalIgnoreCase))
        {
            Setup.NotifyFrameProperties();
        }

        // Flight modes & compass live under SetupViewModel-owned state, not the parameter tree
        if (name.StartsWith("FLTMODE", StringComparison.OrdinalIgnoreCase))
        {
            // The three FLTMODE/SIMPLE/SUPER_SIMPLE branches raise the same notification.
            Setup.NotifyFlightModesAndCompassChanged();
        }
        else if (string.Equals(name, "SIMPLE", StringComparison.OrdinalIgnoreCase))
        {
            Setup.NotifyFlightModesAndCompassChanged();
        }
        else if (string.Equals(name, "SUPER_SIMPLE", StringComparison.OrdinalIgnoreCase))
        {
            Setup.NotifyFlightModesAndCompassChanged();
        }
    }

    /// <summary>
    /// Count from the latest arm; the timer callback reads it when it fires, so the newest count
    /// wins.
    /// </summary>
    private ushort _paramLoadIdleCount;

    /// <summary>
    /// Creates a one-shot System.Threading.Timer lazily, disabled at first, and on each call resets
    /// its due time to 1000 ms while gap-filling or 2000 ms otherwise. The callback runs on a pool
    /// thread and posts OnParamLoadIdle to the UI thread.
    /// </summary>
    private void ArmParamLoadIdleTimer(ushort count)
    {
        _paramLoadIdleCount = count;
        if (_paramLoadIdleTimer == null)
        {
            _paramLoadIdleTimer = new System.Threading.Timer(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    OnParamLoadIdle(_paramLoadIdleCount);
                });
            }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        _paramLoadIdleTimer.Change(_paramGapFillActive ? 1000 : 2000, System.Threading.Timeout.Infinite);
    }

    private void OnParamLoadIdle(ushort count)
    {
        // Ignores a late firing after completion, and does nothing before any value has arrived;
        // neither path re-arms the timer.
        if (_isInitialParamLoadComplete || _parameters.Count == 0)
        {
            return;
        }

        // With count 0 there is nothing to compare against, and once disconnected no answers can
        // come, so the load finishes with what is held.
        if (count == 0 || !IsConnected)
        {
            FinishInitialParamLoad(count);
            return;
        }

        // Work out exactly which announced indices are still unanswered.
        var missingIndices = new List<ushort>(Math.Max(0, count - _receivedParamIndices.Count));
        // Scans every announced index 0..count-1 against the received set; the result is in
        // ascending order.
        for (ushort i = 0; i < count; i++)
        {
            if (!_receivedParamIndices.Contains(i))
            {
                missingIndices.Add(i);
            }
        }

        if (missingIndices.Count == 0)
        {
            FinishInitialParamLoad(count);
            return;
        }

        // Primary recovery: refire PARAM_REQUEST_LIST.
        if ((double)_receivedParamIndices.Count / count < ParamListResendThreshold && _paramListResendCount < 2)
        {
            _paramListResendCount++;
            LogPhaseDebug($"[GcsX-Debug] [PARAM] 스트림 정지: {_receivedParamIndices.Count}/{count} 수신 → PARAM_REQUEST_LIST 재요청 ({_paramListResendCount}/2)");
            ProgressText = $"Re-requesting parameter list ({_receivedParamIndices.Count} / {count})...";
            _mavLinkService.RequestParameterList();
            ArmParamLoadIdleTimer(count);
            return;
        }

        // Fallback: explicit single-index recovery, sent as a small round-robin batch
        // across rounds so the same first few indices aren't recycled every round.
        if (_paramGapRoundCount >= MaxParamGapRounds)
        {
            LogPhaseDebug($"[GcsX-Debug] [PARAM] 누락 {missingIndices.Count}개를 {MaxParamGapRounds}회 요청하고도 받지 못함 → 받은 것으로 진행");
            FinishInitialParamLoad(count);
            return;
        }

        // Turns on the shorter 1000 ms idle delay used by ArmParamLoadIdleTimer.
        _paramGapFillActive = true;
        _paramGapRoundCount++;

        // The missing list shrinks as answers arrive, so a cursor past its end starts over at 0.
        if (_paramGapCursor >= missingIndices.Count)
        {
            _paramGapCursor = 0;
        }

        // Example with 23 missing and cursor 0: round 1 asks positions 0–9 (cursor 10), round 2
        // asks 10–19 (cursor 20), round 3 asks 20–22 then 0–6 via the modulo (cursor 30), and
        // round 4 starts at 0 again.
        var batch = Math.Min(10, missingIndices.Count);
        for (var i = 0; i < batch; i++)
        {
            _mavLinkService.RequestParameterRead(missingIndices[(_paramGapCursor + i) % missingIndices.Count]);
        }

        _paramGapCursor += batch;
        LogPhaseDebug($"[GcsX-Debug] [PARAM] 누락 {missingIndices.Count}개 → 인덱스 지정 재요청 {batch}개 (라운드 {_paramGapRoundCount}/{MaxParamGapRounds})");
        ProgressText = $"Recovering {missingIndices.Count} missing parameters ({_parameters.Count} / {count})...";
        // Re-arms so the next round runs if answers stop again.
        ArmParamLoadIdleTimer(count);
    }

    /// <summary>
    /// Only the first call has any effect. It stops the idle timer, shows final progress capped at
    /// 1.0 (or 1.0 when count is 0), rebuilds the tree and sets the completion flag.
    /// </summary>
    private void FinishInitialParamLoad(ushort count)
    {
        if (_isInitialParamLoadComplete)
        {
            return;
        }

        _paramLoadIdleTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

        LoadProgress = count > 0
            ? Math.Min(1.0, (double)_parameters.Count / count)
            : 1.0;
        ProgressText = $"Loaded {_parameters.Count} / {count} parameters";

        // RebuildTree returns at its first await, so the flag and post-load settings below are set
        // before the new tree is installed.
        RebuildTree();

        _isInitialParamLoadComplete = true;
        // Becomes the baseline that OnParameterReceived compares announced counts against.
        _knownParamCount = count;
        StopParamLoadTimer();

        ApplyPostLoadSettings(count);
        RefreshParameterSuggestions();
    }

    /// <summary>
    /// The first prefix in TreeChangingParamPrefixes that matches decides the answer, so prefix
    /// order matters. Examples: SERIAL2_PROTOCOL and RNGFND1_TYPE return true; SERIAL2_BAUD and
    /// RNGFND1_MAX_CM return false.
    /// </summary>
    private static bool IsTreeChangingParameter(string name)
    {
        foreach (var prefix in TreeChangingParamPrefixes)
        {
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Plain values (baud rates, range-finder tunables, …) never reshape the
            // tree — only classification/mode parameters do.
            if (prefix == "SERIAL")
            {
                return name.EndsWith("_PROTOCOL", StringComparison.OrdinalIgnoreCase);
            }

            if (prefix == "RNGFND")
            {
                return name.EndsWith("_TYPE", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        return false;
    }

    // Debounce a full re-fetch when the parameter set changes underneath us.
    private void ScheduleParameterSetRefetch(string reason)
    {
        // Only one re-fetch can be pending, and none is scheduled while disconnected.
        if (_paramSetChangeRefetchPending || !IsConnected)
        {
            return;
        }

        // Defer the re-fetch until the running bulk write has finished.
        if (_bulkWriteInProgress)
        {
            // Only a flag is set here; no timer starts while a bulk write runs.
            _refetchDeferredDuringBulkWrite = true;
            return;
        }

        _paramSetChangeRefetchPending = true;
        // The reason text appears only in the status line and the log.
        StatusText = $"파라미터 구성이 변경되었습니다 ({reason}) — 목록을 다시 읽는 중...";
        LogCustomMavLinkMessage($"[PARAM] 파라미터 집합 변경 감지: {reason}. 재다운로드합니다.", SeverityLevel.Info);

        // One-shot 1200 ms DispatcherTimer: triggers arriving in that window hit the pending flag
        // and fold into this single re-fetch.
        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1200)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The flag is cleared before the connection check, so a later change can schedule
            // again even if this one is dropped.
            _paramSetChangeRefetchPending = false;
            if (!IsConnected)
            {
                return;
            }

            FetchParametersCommand.Execute(null);
        };
        timer.Start();
    }

    /// <summary>
    /// Sends the value with no optimistic tracking; when disconnected it returns without sending or
    /// changing the status.
    /// </summary>
    private void SetParameterValue(string paramName, float value)
    {
        if (!IsConnected) return;
        StatusText = $"Setting {paramName} to {value}...";
        _mavLinkService.SetParameter(paramName, value);
    }

    /// <summary>
    /// Sends the value and then records it through ApplyOptimisticParameterWrite; the echo handled
    /// in OnParameterReceived removes the _optimisticWrites entry for the name.
    /// </summary>
    public void SetParameterDirectly(string paramName, float value)
    {
        if (!IsConnected)
        {
            return;
        }

        StatusText = $"AI set parameter {paramName} to {value}...";
        _mavLinkService.SetParameter(paramName, value);
        ApplyOptimisticParameterWrite(paramName, value);
    }

    public bool TryGetParameterValue(string paramName, out float value)
    {
        return _parameters.TryGetValue(paramName, out value);
    }

    /// <summary>
    /// Builds a case-insensitive copy of _parameters. For each name that a parameter node holds,
    /// the value is reset to the node's OriginalValue, because tree edits are written into
    /// _parameters by OnTreeNodeValueChanged. Optimistic entries are applied last and win: a value
    /// overrides the name, while a null entry removes it.
    /// </summary>
    public Dictionary<string, float> GetConfirmedParameterSnapshot()
    {
        var snapshot = new Dictionary<string, float>(_parameters, StringComparer.OrdinalIgnoreCase);
        void Walk(IEnumerable<ParameterTreeNodeViewModel> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.IsParameter && snapshot.ContainsKey(node.FullPath))
                {
                    snapshot[node.FullPath] = node.OriginalValue;
                }
                Walk(node.Children);
            }
        }
        Walk(ParameterTree);

        lock (_optimisticWrites)
        {
            foreach (var (name, value) in _optimisticWrites)
            {
                if (value.HasValue)
                {
                    snapshot[name] = value.Value;
                }
                else
                {
                    snapshot.Remove(name);
                }
            }
        }
        return snapshot;
    }

    public void RequestParameterRead(string paramName)
    {
        _mavLinkService.RequestParameterRead(paramName);
    }

    /// <summary>
    /// Sets node values locally without sending anything. Unknown names and folder nodes are
    /// skipped, nodes come back in input order, and a name repeated in the input appears
    /// repeatedly.
    /// </summary>
    public List<ParameterTreeNodeViewModel> StageParameterValues(
        IEnumerable<(string Name, float Value)> values)
    {
        var changed = new List<ParameterTreeNodeViewModel>();
        foreach (var (name, value) in values)
        {
            var node = FindNodeByFullPath(ParameterTree, name);
            if (node is null || !node.IsParameter)
            {
                continue;
            }
            node.Value = value;
            changed.Add(node);
        }
        RecalculateModifiedCount();
        return changed;
    }

    /// <summary>
    /// Example: writing A, B and Z where Z has no tree node stages [A, B]; if the write reports
    /// only A, the result is [B, Z]. Names with no node always land in the result.
    /// </summary>
    public async Task<List<string>> WriteParametersVerifiedAsync(
        IReadOnlyList<(string Name, float Value)> values)
    {
        var nodes = StageParameterValues(values);
        var result = await WriteNodesAsync(nodes, false);
        var landed = new HashSet<string>(result.Written, StringComparer.OrdinalIgnoreCase);
        var notLanded = values
            .Where(w => !landed.Contains(w.Name))
            .Select(w => w.Name)
            .ToList();

        var revert = false;
        // Any staged node still reporting IsModified after the write is reset to its
        // OriginalValue, so edits that failed to write are not left staged in the tree.
        foreach (var node in nodes)
        {
            if (node.IsModified)
            {
                node.Value = node.OriginalValue;
                revert = true;
            }
        }
        if (revert)
        {
            RecalculateModifiedCount();
            UpdateGridParameters(SelectedNode);
        }
        return notLanded;
    }

    /// <summary>
    /// Expands the path to the match, selects its parent folder in the tree (or the node itself at
    /// top level), and puts the node in the grid. When nothing matches, it changes nothing and
    /// returns false.
    /// </summary>
    public bool SelectParameterInUi(string paramName)
    {
        var node = FindAndExpandNodeByFullPath(ParameterTree, paramName);
        if (node is not null)
        {
            var parent = FindParentNode(ParameterTree, node);
            if (parent is not null)
            {
                SelectedNode = parent;
                parent.IsExpanded = true;
            }
            else
            {
                SelectedNode = node;
            }

            SelectedGridItem = node;
            StatusText = "Selected parameter " + paramName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Depth-first search that checks a node before its children, so a folder sharing a FullPath
    /// with its parameter is returned first. Every ancestor of the match is expanded as the
    /// recursion unwinds; the match itself is not.
    /// </summary>
    private ParameterTreeNodeViewModel? FindAndExpandNodeByFullPath(IEnumerable<ParameterTreeNodeViewModel> nodes, string path)
    {
        foreach (var node in nodes)
        {
            if (node.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            var result = FindAndExpandNodeByFullPath(node.Children, path);
            if (result != null)
            {
                node.IsExpanded = true;
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the node whose Children contain childNode, or null for a top-level node or one not
    /// in the tree.
    /// </summary>
    private ParameterTreeNodeViewModel? FindParentNode(IEnumerable<ParameterTreeNodeViewModel> nodes, ParameterTreeNodeViewModel childNode)
    {
        foreach (var node in nodes)
        {
            if (node.Children.Contains(childNode))
            {
                return node;
            }

            var parent = FindParentNode(node.Children, childNode);
            if (parent != null)
            {
                return parent;
            }
        }

        return null;
    }

    /// <summary>
    /// Consumed by the next RebuildTree, which merges these paths into the expanded set and then
    /// clears them.
    /// </summary>
    public void SetInitialExpandedPaths(List<string> paths)
    {
        _initialExpandedPaths = paths;
    }

    /// <summary>
    /// Lists only expanded folders, in depth-first order; this is what SaveCurrentBoardSettings
    /// stores.
    /// </summary>
    public List<string> GetExpandedPaths()
    {
        var expanded = new List<string>();
        CollectExpanded(ParameterTree, expanded);
        return expanded;
    }

    private void CollectExpanded(IEnumerable<ParameterTreeNodeViewModel> nodes, List<string> expanded)
    {
        foreach (var node in nodes)
        {
            if (!node.IsParameter && node.IsExpanded)
            {
                expanded.Add(node.FullPath);
            }
            CollectExpanded(node.Children, expanded);
        }
    }

    /// <summary>
    /// Same walk as GetExpandedPaths, but gathered into a case-insensitive set that RebuildTree
    /// uses to carry expansion across a rebuild.
    /// </summary>
    private HashSet<string> GetCurrentExpandedPaths()
    {
        var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in ParameterTree)
        {
            if (!node.IsParameter && node.IsExpanded)
            {
                expanded.Add(node.FullPath);
            }
            CollectExpandedIntoSet(node.Children, expanded);
        }
        return expanded;
    }

    private void CollectExpandedIntoSet(IEnumerable<ParameterTreeNodeViewModel> nodes, HashSet<string> expanded)
    {
        foreach (var node in nodes)
        {
            if (!node.IsParameter && node.IsExpanded)
            {
                expanded.Add(node.FullPath);
            }
            CollectExpandedIntoSet(node.Children, expanded);
        }
    }

    /// <summary>
    /// A non-zero serial gives an id such as "board_serial_12345". Otherwise system id and board
    /// type are combined, e.g. SYSID_THISMAV 1 and BRD_TYPE 3 give "sysid_1_type_3".
    /// </summary>
    private string GetConnectedBoardId()
    {
        if (_parameters.TryGetValue("BRD_SERIAL_NUM", out float serial) && serial != 0)
        {
            return $"board_serial_{Math.Round(serial)}";
        }

        float sysId = 1;
        _parameters.TryGetValue("SYSID_THISMAV", out sysId);
        float brdType = 0;
        _parameters.TryGetValue("BRD_TYPE", out brdType);

        return $"sysid_{sysId}_type_{brdType}";
    }

    private string GetSettingsDirectory()
    {
        // The directory is created on every call, so callers can write into it straight away.
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string dir = System.IO.Path.Combine(appData, "GcsX", "settings");
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Returns null when the file is absent or cannot be read or parsed; the exception is
    /// swallowed.
    /// </summary>
    private BoardSettings? LoadBoardSettings(string boardId)
    {
        try
        {
            string dir = GetSettingsDirectory();
            string filePath = System.IO.Path.Combine(dir, $"{boardId}.json");
            if (System.IO.File.Exists(filePath))
            {
                string json = System.IO.File.ReadAllText(filePath);
                return System.Text.Json.JsonSerializer.Deserialize<BoardSettings>(json);
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    private void SaveCurrentBoardSettingsDebounced()
    {
        // Removing and re-adding the handler keeps exactly one subscription. Stop then Start
        // restarts the 500 ms interval, so repeated calls within it produce one save.
        _boardSettingsSaveTimer ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _boardSettingsSaveTimer.Tick -= OnBoardSettingsSaveTimerTick;
        _boardSettingsSaveTimer.Tick += OnBoardSettingsSaveTimerTick;
        _boardSettingsSaveTimer.Stop();
        _boardSettingsSaveTimer.Start();
    }

    private void OnBoardSettingsSaveTimerTick(object? _, EventArgs __)
    {
        // Stops the timer so each debounce saves once; the scroll position comes from
        // QueryScrollPercent, or 0 when no callback is set.
        _boardSettingsSaveTimer?.Stop();
        if (!IsConnected || string.IsNullOrEmpty(_currentBoardId))
        {
            return;
        }
        SaveCurrentBoardSettings(QueryScrollPercent?.Invoke() ?? 0);
    }

    public void SaveCurrentBoardSettings(double? currentScrollPercent = null)
    {
        // Cancels any pending debounced save, since this direct save replaces it.
        _boardSettingsSaveTimer?.Stop();

        if (string.IsNullOrEmpty(_currentBoardId))
        {
            return;
        }

        try
        {
            string dir = GetSettingsDirectory();
            string filePath = System.IO.Path.Combine(dir, $"{_currentBoardId}.json");

            var settings = new BoardSettings
            {
                ExpandedPaths = GetExpandedPaths(),
                ScrollPercent = currentScrollPercent ?? 0.0,
                SelectedParamName = SelectedNode?.FullPath ?? LastSelectedParameterPath
            };

            string json = System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(filePath, json);
        }
        catch (Exception)
        {
        }
    }

    private bool IsSearchMatch(string text, string pattern)
    {
        return ParameterSearchFilter.IsMatch(text, pattern);
    }

    private async void RebuildTree()
    {
        // Re-posts itself to the UI thread when called from elsewhere, since the tree and
        // selection are read and written below.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() =>
            {
                RebuildTree();
            });
            return;
        }

        try
        {
            // Selection and expansion are captured before the tree is replaced, so they can be
            // found again in the new nodes.
            var selectedPath = SelectedNode?.FullPath;
            var selectedIsFolder = SelectedNode is { IsParameter: false };
            var expanded = GetCurrentExpandedPaths();

            if (IsConnected && _parameters.Count > 0)
            {
                var connectedBoardId = GetConnectedBoardId();
                // Settings are loaded only when the board id changes, so they are read once per
                // board.
                if (connectedBoardId != _currentBoardId)
                {
                    _currentBoardId = connectedBoardId;
                    var loadedSettings = LoadBoardSettings(connectedBoardId);
                    LogPhaseDebug($"[GcsX-Debug] RebuildTree (Board Changed): boardId={connectedBoardId}, HasSettings={loadedSettings != null}, boardSelected={loadedSettings?.SelectedParamName}, currentTarget={_targetSelectedParamName}");
                    if (loadedSettings != null)
                    {
                        _loadedExpandedPaths = new HashSet<string>(loadedSettings.ExpandedPaths, StringComparer.OrdinalIgnoreCase);
                        _targetScrollPercent = loadedSettings.ScrollPercent;
                        // An empty saved selection keeps whatever target was already pending.
                        if (!string.IsNullOrEmpty(loadedSettings.SelectedParamName))
                        {
                            _targetSelectedParamName = loadedSettings.SelectedParamName;
                        }
                    }
                    else
                    {
                        _loadedExpandedPaths = null;
                        _targetScrollPercent = null;
                    }
                }
            }

            // Loaded paths are not cleared here, so they are merged into every rebuild until the
            // board changes.
            if (_loadedExpandedPaths != null)
            {
                foreach (var path in _loadedExpandedPaths)
                {
                    expanded.Add(path);
                }
            }

            if (_initialExpandedPaths != null)
            {
                foreach (var path in _initialExpandedPaths)
                {
                    expanded.Add(path);
                }

                _initialExpandedPaths = null;
            }

            // The trimmed text is what the build filters on; an empty search keeps all parameters.
            var search = SearchText.Trim();

            // Seed the debounce guard with the *same* string the build filters on.
            _lastDebouncedSearch = search;

            // The background task works on this list copy, not on the live dictionary that posted
            // updates keep writing to.
            var parametersSnapshot = _parameters.ToList();
            // Capture this run before its array walk starts; a newer rebuild bumps
            // the counter and this one then discards itself when it completes.
            var currentTaskId = System.Threading.Interlocked.Increment(ref _rebuildTreeActiveCount);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var newTree = await Task.Run(() =>
            {
                // Filtering and node building run off the UI thread. An "All" entry is placed
                // first whenever any parameter matches.
                var tempNodes = TreeBuilder.BuildTree(parametersSnapshot.Where(kvp => string.IsNullOrEmpty(search) || IsSearchMatch(kvp.Key, search)).ToList());
                var newTree = new ObservableCollection<ParameterTreeNodeViewModel>();
                if (tempNodes.Count > 0)
                {
                    newTree.Add(new ParameterTreeNodeViewModel("All", "All", false, 0.0f, null));
                }
                foreach (var t in tempNodes)
                {
                    newTree.Add(ConvertToViewModel(t, expanded));
                }
                return newTree;
            });

            // Example: rebuilds started in turn get ids 1 and 2; when run 1 finishes, 1 ≠ 2, so
            // its tree is dropped and only run 2 is installed.
            if (currentTaskId == _rebuildTreeActiveCount)
            {
                ParameterTree = newTree;

                // File values are applied again because the new nodes start without them.
                if (HasFileValues)
                {
                    ReapplyFileValuesToTree();
                }

                if (selectedPath != null)
                {
                    // selectedIsFolder picks the folder or the parameter when both share the path.
                    var newSelectedNode = FindNodeByFullPath(ParameterTree, selectedPath, selectedIsFolder);
                    if (newSelectedNode != null)
                    {
                        SelectedNode = newSelectedNode;
                    }
                }

                // Runs after the path-based reselect, so it can still change the selection before
                // the grid is filled.
                RestoreLastSelectedNode();

                UpdateGridParameters(SelectedNode);
                RecalculateModifiedCount();

                sw.Stop();
                Console.WriteLine($"[GcsX] Async RebuildTree took: {sw.ElapsedMilliseconds} ms (Parameters: {parametersSnapshot.Count})");
            }

        }
        catch (Exception ex)
        {
            // Failures are logged and the previous tree stays in place.
            LogPhaseDebug($"[GcsX-Debug] RebuildTree Error: {ex}");
        }
    }

    // A folder and the parameter named like it inside (RTL_ALT beside RTL_ALT_FINAL) share one
    // FullPath, so the lookup names which of the two it wants: a parameter unless told otherwise.
    private ParameterTreeNodeViewModel? FindNodeByFullPath(IEnumerable<ParameterTreeNodeViewModel> nodes, string path, bool folder = false)
    {
        foreach (var node in nodes)
        {
            // With folder false only parameter nodes match, with true only folders; the first
            // match in depth-first order is returned.
            if (node.IsParameter != folder && node.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            var result = FindNodeByFullPath(node.Children, path, folder);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Called when a tree node's value is edited. The previous value comes from _parameters; if the
    /// name is absent, the edit counts as no change.
    /// </summary>
    private void OnTreeNodeValueChanged(string name, float value)
    {
        // Register in Undo Stack
        float oldValue;
        if (!_parameters.TryGetValue(name, out oldValue))
        {
            oldValue = value;
        }

        // Differences of 0.00001 or less are not recorded; e.g. 1.0 to 1.000001 pushes no undo
        // entry.
        if (Math.Abs(oldValue - value) > 0.00001f)
        {
            // Undo and redo replay set this flag, so replayed changes neither push entries nor
            // clear the redo stack.
            if (!_isUndoingOrRedoingParam)
            {
                _paramUndoStack.Push(new ParameterUndoAction
                {
                    Name = name,
                    OldValue = oldValue,
                    NewValue = value
                });
                _paramRedoStack.Clear();
                UpdateParamCommandStates();
            }
        }

        // _parameters now holds the edited value; GetConfirmedParameterSnapshot restores
        // OriginalValue from the tree.
        _parameters[name] = value;

        // If it's a bitmask node, add the dynamic option entry if it doesn't match existing options
        var node = FindNodeByFullPath(ParameterTree, name);
        if (node != null && node.Options != null && node.Options.Count > 0)
        {
            // Example: value 7 on an enum whose options lack 7 adds "7: Custom". Bitmask
            // parameters get no such entry, because their values are combinations of bits.
            var existingOption = node.Options.Any(o => Math.Abs(o.Key - value) < 0.0001f);
            if (!existingOption)
            {
                var metadata = _metadataService.GetMetadata(name);
                bool hasBitmask = metadata != null && metadata.Bitmask.Count > 0;

                // Only add dynamic matching value garbage for normal enums, where it's a raw value match
                if (!hasBitmask)
                {
                    node.Options.Add(new ParameterOption(value, $"{value}: Custom"));
                }
            }
            node.UpdateBitmaskCheckmarks();
        }

        if ((SelectedNode != null && SelectedNode.FullPath == name) || (SelectedGridItem != null && SelectedGridItem.FullPath == name))
        {
            if (!_isUpdatingDetails)
            {
                // "R" gives a round-trip string in the current culture.
                SelectedParamValueText = value.ToString("R", System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        // These syncs keep the offset and serial setup cards matching edits made in the tree.
        if (name.StartsWith("GPS1_POS_", StringComparison.OrdinalIgnoreCase) || 
            name.StartsWith("GPS2_POS_", StringComparison.OrdinalIgnoreCase))
        {
            SyncAntennaOffsetsFromParameters();
        }

        if (name.StartsWith("INS_POS", StringComparison.OrdinalIgnoreCase))
        {
            SyncInsOffsetsFromParameters();
        }

        if (name.StartsWith("SERIAL", StringComparison.OrdinalIgnoreCase))
        {
            Setup?.SerialPortsCard?.SyncFromParameters();
        }

        if (name.StartsWith("INS_ACC", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("GPS1_TYPE", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("GPS2_TYPE", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("GPS_TYPE", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("GPS_TYPE2", StringComparison.OrdinalIgnoreCase))
        {
            NotifyOffsetAdjustablesChanged();
        }

        RecalculateModifiedCount();
    }

    /// <summary>
    /// Walks the whole tree on each call, so the cost grows with the parameter count; the color
    /// switches when any parameter is modified.
    /// </summary>
    private void RecalculateModifiedCount()
    {
        int count = 0;
        CountModifiedNodes(ParameterTree, ref count);
        ModifiedCount = count;
        ModifiedCountColor = count > 0 ? "#FF4F5E" : "#8E8E9F";
    }

    /// <summary>
    /// Only parameter nodes are counted; folders are walked but never counted themselves.
    /// </summary>
    private void CountModifiedNodes(IEnumerable<ParameterTreeNodeViewModel> nodes, ref int count)
    {
        foreach (var node in nodes)
        {
            if (node.IsParameter && node.IsModified)
            {
                count++;
            }
            CountModifiedNodes(node.Children, ref count);
        }
    }
}
