/*
 * Handles the parameter-editing side of the main view model. It turns a built tree into node view
 * models with cached metadata snapshots, and fills the detail pane with an enum, bitmask or
 * numeric editor for the selected parameter. It writes single edits and batches of modified
 * parameters to the vehicle, and filters the grid. It also reads drone class and antenna offsets
 * back out of the parameters. Several pieces of state are shared: the `_parameters` dictionary, a
 * metadata cache keyed by the service's language and generation, and the `_isUpdatingDetails` flag
 * that mutes bitmask callbacks while the pane is rebuilt. Two further flags,
 * `_bulkWriteInProgress` and `_refetchDeferredDuringBulkWrite`, let a parameter refetch requested
 * during a batch run once the batch is done.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using MAVLink;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GcsX.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
    {
        // Metadata lookups are memoized per (Language, Generation) of the metadata service.
        // Option lists are pre-sorted once here so the per-node conversion doesn't re-sort
        // on every call.
        private sealed record ParamMetaSnapshot(
            string Default, string Units, float? RangeMin, float? RangeMax, string Description,
            string? OptionsText, bool IsBitmask, (float Value, string Text)[] OptionPairs);

        /// <summary>
        /// Returns a cached snapshot when the service's language and generation still match the
        /// cache key, and clears the whole cache as soon as either changes. On a miss it builds a
        /// snapshot from the metadata service and stores it. For example, options {0:"Off", 1:"On"}
        /// give OptionsText "0:Off, 1:On" and pairs (0, "0: Off"), (1, "1: On").
        /// </summary>
        private ParamMetaSnapshot? GetParamMetaSnapshot(string fullPath)
        {
            // Both values are read once before locking, so the key check, the lookup and the final
            // store all compare against the same pair.
            var language = _metadataService.Language;
            var generation = _metadataService.Generation;
            lock (_paramMetaCacheLock)
            {
                if (language != _paramMetaCacheLanguage || generation != _paramMetaCacheGeneration)
                {
                    _paramMetaCache.Clear();
                    _paramMetaCacheLanguage = language;
                    _paramMetaCacheGeneration = generation;
                }
                if (_paramMetaCache.TryGetValue(fullPath, out var cached))
                {
                    return cached;
                }
            }

            // The lookup runs outside the lock so callers are not serialized behind it; two
            // callers missing the same path may both build a snapshot, and the later store wins.
            var meta = _metadataService.GetMetadata(fullPath);
            if (meta is null)
            {
                return null; // misses are not cached
            }

            string? optionsText = null;
            var isBitmask = false;
            var optionPairs = Array.Empty<(float Value, string Text)>();
            // Options take precedence: a parameter with both options and bitmask entries is
            // treated as an enum.
            if (meta.Options.Count > 0)
            {
                optionsText = string.Join(", ", meta.Options.Select(o => $"{o.Key}:{o.Value}"));
                // OptionsText keeps the metadata's enumeration order, while the pairs are sorted
                // by key for the picker.
                optionPairs = meta.Options.OrderBy(o => o.Key).Select(o => (o.Key, $"{o.Key}: {o.Value}")).ToArray();
            }
            else if (meta.Bitmask.Count > 0)
            {
                optionsText = string.Join(", ", meta.Bitmask.Select(b => $"Bit {b.Key}:{b.Value}"));
                isBitmask = true;
                // Bitmask pairs start with a "0: None" entry, then add one entry per bit with
                // value 1 << bit; bits {0:"A", 2:"C"} give (0, None), (1, Bit 0), (4, Bit 2).
                var pairs = new List<(float Value, string Text)>(meta.Bitmask.Count + 1) { (0f, "0: None") };
                foreach (var bit in meta.Bitmask.OrderBy(x => x.Key))
                {
                    pairs.Add((1 << bit.Key, $"Bit {bit.Key}: {bit.Value}"));
                }
                optionPairs = pairs.ToArray();
            }

            var snapshot = new ParamMetaSnapshot(
                meta.Default, meta.Units, meta.RangeMin, meta.RangeMax, meta.Description,
                optionsText, isBitmask, optionPairs);

            lock (_paramMetaCacheLock)
            {
                // Only store if the generation is still the one we read; otherwise a
                // concurrent language switch would park a snapshot from the old language
                // under the fresh key.
                if (language == _paramMetaCacheLanguage && generation == _paramMetaCacheGeneration
                    && language == _metadataService.Language && generation == _metadataService.Generation)
                {
                    _paramMetaCache[fullPath] = snapshot;
                }
            }
            // The snapshot is returned even when the store was skipped, so the caller still gets
            // the metadata it just read.
            return snapshot;
        }

        /// <summary>
        /// Converts recursively and depth-first, keeping the children's order from the temp tree. A
        /// node's expansion is restored when its FullPath is in `expanded`. Metadata is attached
        /// only to parameter nodes, and a node without metadata keeps the constructor defaults.
        /// </summary>
        private ParameterTreeNodeViewModel ConvertToViewModel(TreeBuilder.TempNode tempNode, HashSet<string> expanded)
        {
            var node = new ParameterTreeNodeViewModel(tempNode.Name, tempNode.FullPath, tempNode.IsParameter, tempNode.Value, OnTreeNodeValueChanged);
            node.IsExpanded = expanded.Contains(tempNode.FullPath);

            if (tempNode.IsParameter)
            {
                var meta = GetParamMetaSnapshot(tempNode.FullPath);
                if (meta is not null)
                {
                    node.DefaultVal = meta.Default;
                    node.Units = meta.Units;
                    node.SetRange(meta.RangeMin, meta.RangeMax);
                    node.Description = meta.Description;

                    // A null OptionsText means neither options nor bits exist, so the node gets no
                    // option list and stays a plain numeric entry.
                    if (meta.OptionsText is not null)
                    {
                        node.OptionsText = meta.OptionsText;

                        var optDisplayList = new List<ParameterOption>(meta.OptionPairs.Length);
                        foreach (var (optionValue, optionText) in meta.OptionPairs)
                        {
                            optDisplayList.Add(new ParameterOption(optionValue, optionText));
                        }

                        if (meta.IsBitmask)
                        {
                            node.IsBitmask = true;
                        }

                        // IsBitmask is set before Options is assigned, and the checkmarks are
                        // refreshed only after, so the refresh works on the list just assigned.
                        node.Options = optDisplayList;
                        if (meta.IsBitmask)
                        {
                            node.UpdateBitmaskCheckmarks();
                        }
                    }
                }
            }

            foreach (var child in tempNode.Children)
            {
                node.Children.Add(ConvertToViewModel(child, expanded));
            }

            return node;
        }

        /// <summary>
        /// A null or group node clears every detail field and both editor collections. A parameter
        /// node reads metadata straight from the service rather than the snapshot cache, then shows
        /// exactly one editor: enum when options exist, bitmask when bits exist, numeric otherwise.
        /// </summary>
        private void UpdateSelectedParameterDetails(ParameterTreeNodeViewModel? node)
        {
            if (node == null || !node.IsParameter)
            {
                SelectedParamName = "";
                SelectedParamDisplayName = "";
                SelectedParamDescription = "";
                SelectedParamUnits = "";
                SelectedParamMin = null;
                SelectedParamMax = null;
                SelectedParamReadOnly = false;
                SelectedParamValue = 0;
                SelectedParamValueText = "";
                SelectedParamDefault = "";
                IsEnumEditorVisible = false;
                IsBitmaskEditorVisible = false;
                IsNumericEditorVisible = false;
                EnumOptions.Clear();
                BitmaskItems.Clear();
                return;
            }

            // While this flag is set, OnBitmaskItemChanged returns early, so building BitmaskItems
            // below doesn't rewrite SelectedParamValueText; the finally block clears it even if a
            // step throws.
            _isUpdatingDetails = true;
            try
            {
                var fullPath = node.FullPath;
                SelectedParamName = fullPath;
                SelectedParamValue = node.Value;
                // The "R" format with the current culture matches the current-culture
                // float.TryParse in WriteSelectedParameter, so an unedited value parses back to
                // the same float.
                SelectedParamValueText = node.Value.ToString("R", System.Globalization.CultureInfo.CurrentCulture);

                var meta = _metadataService.GetMetadata(fullPath);
                if (meta != null)
                {
                    SelectedParamDisplayName = meta.DisplayName;
                    SelectedParamDescription = meta.Description;
                    SelectedParamUnits = meta.Units;
                    SelectedParamMin = meta.RangeMin;
                    SelectedParamMax = meta.RangeMax;
                    SelectedParamReadOnly = meta.IsReadOnly;
                    SelectedParamDefault = meta.Default;

                    if (meta.Options.Count > 0)
                    {
                        IsEnumEditorVisible = true;
                        IsBitmaskEditorVisible = false;
                        IsNumericEditorVisible = false;
                        EnumOptions.Clear();

                        ParameterOption? currentOpt = null;
                        foreach (var opt in meta.Options.OrderBy(o => o.Key))
                        {
                            var option = new ParameterOption(opt.Key, $"{opt.Key}: {opt.Value}");
                            EnumOptions.Add(option);

                            // The tight 0.0001 tolerance picks the last option within it; if none
                            // matches, the fallback takes the first option within 0.005. For
                            // example, a value of 2.003 falls back to option 2, and a value
                            // matching nothing leaves SelectedEnumOption null.
                            if (Math.Abs(opt.Key - node.Value) < 0.0001f)
                            {
                                currentOpt = option;
                            }
                        }
                        SelectedEnumOption = currentOpt ?? EnumOptions.FirstOrDefault(o => Math.Abs(o.Key - node.Value) < 0.005f);
                    }
                    else if (meta.Bitmask.Count > 0)
                    {
                        IsEnumEditorVisible = false;
                        IsBitmaskEditorVisible = true;
                        IsNumericEditorVisible = false;
                        BitmaskItems.Clear();

                        // The float value is rounded to an int before the bits are tested; for
                        // example, 5.0 checks bits 0 and 2.
                        int val = (int)Math.Round(node.Value);
                        foreach (var bit in meta.Bitmask.OrderBy(b => b.Key))
                        {
                            var isChecked = (val & (1 << bit.Key)) != 0;
                            BitmaskItems.Add(new BitmaskItemViewModel(bit.Key, $"{bit.Key}: {bit.Value}", isChecked, OnBitmaskItemChanged));
                        }
                    }
                    else
                    {
                        IsEnumEditorVisible = false;
                        IsBitmaskEditorVisible = false;
                        IsNumericEditorVisible = true;
                    }
                }
                else
                {
                    SelectedParamDisplayName = fullPath;
                    SelectedParamDescription = "No description available (no metadata matching).";
                    SelectedParamUnits = "";
                    SelectedParamMin = null;
                    SelectedParamMax = null;
                    SelectedParamDefault = "";
                    // Without metadata, the read-only flag comes from the file service's exclusion
                    // rule for this path.
                    SelectedParamReadOnly = FileService.ShouldExclude(fullPath);
                    IsEnumEditorVisible = false;
                    IsBitmaskEditorVisible = false;
                    IsNumericEditorVisible = true;
                }
            }
            finally
            {
                _isUpdatingDetails = false;
            }
        }

        /// <summary>
        /// Rebuilds the whole value from every checked item, so the text always reflects the full
        /// set of checks rather than the single toggle. It only updates the text box; nothing is
        /// sent until WriteSelectedParameter parses it. For example, bits 0 and 3 checked give "9".
        /// </summary>
        private void OnBitmaskItemChanged()
        {
            if (_isUpdatingDetails)
            {
                return;
            }

            int newVal = 0;
            foreach (var item in BitmaskItems)
            {
                if (item.IsChecked)
                {
                    newVal |= (1 << item.Bit);
                }
            }
            SelectedParamValueText = newVal.ToString();
        }

        /// <summary>
        /// Sets FORMAT_VERSION to 0, waits one second, then asks for a reboot. When no confirm
        /// delegate is set, it proceeds without asking; when the user declines, nothing is sent.
        /// </summary>
        [RelayCommand]
        private async Task ResetDefaultsAsync()
        {
            if (!IsConnected)
            {
                return;
            }

            if (ShowConfirmAsync != null)
            {
                var confirm = await ShowConfirmAsync.Invoke(
                    "Reset to Default (전체 초기화)",
                    "모든 파라미터를 공장 초기값으로 리셋하고 기체를 재부팅합니다. 계속하시겠습니까?",
                    "초기화");
                if (!confirm)
                {
                    return;
                }
            }

            StatusText = "Resetting parameters to default (setting FORMAT_VERSION to 0)...";
            // This write is issued before the delay and the reboot; if the reboot then throws, the
            // parameter change has still been sent, which is why the status tells the user to
            // reboot by hand.
            SetParameterValue("FORMAT_VERSION", 0);

            // Wait 1 second to ensure ArduPilot finishes writing the storage
            await Task.Delay(1000);

            // Send reboot command
            try
            {
                _mavLinkService.SendReboot(false);
                StatusText = "Sent reboot command. Flight controller is resetting to defaults...";
            }
            catch (Exception ex)
            {
                StatusText = "Reboot failed: " + ex.Message + ". Please reboot flight controller manually.";
            }
        }

        /// <summary>
        /// Sends the parsed value whether or not a matching node is found. It looks for the node in
        /// the grid selection first, then the tree selection, then a full tree search by path.
        /// Local state and the grid are refreshed only when a node is found.
        /// </summary>
        [RelayCommand]
        private void WriteSelectedParameter()
        {
            if (string.IsNullOrEmpty(SelectedParamName)) return;

            if (float.TryParse(SelectedParamValueText, out float val))
            {
                SetParameterValue(SelectedParamName, val);

                var targetNode = SelectedGridItem?.FullPath == SelectedParamName
                    ? SelectedGridItem
                    : SelectedNode?.FullPath == SelectedParamName
                        ? SelectedNode
                        : FindNodeByFullPath(ParameterTree, SelectedParamName);
                if (targetNode != null)
                {
                    // The cached value is updated first, then the node, then the modified count,
                    // and the grid is rebuilt last so its filters see the new state.
                    ApplyOptimisticParameterWrite(SelectedParamName, val);
                    targetNode.UpdateValue(val);
                    RecalculateModifiedCount();
                    UpdateGridParameters(SelectedNode);
                }
            }
            else
            {
                StatusText = "Error: Invalid parameter value format";
            }
        }

        /// <summary>
        /// Appends one timestamped line to connection_debug.log under the user's application-data
        /// settings folder, creating the folder if needed. Every exception is swallowed, so a
        /// logging failure never interrupts the caller.
        /// </summary>
        private void LogParameterWrite(string message)
        {
            try
            {
                var settingsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GcsX",
                    "settings");
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                var logPath = Path.Combine(settingsDir, "connection_debug.log");
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var logMessage = $"[{timestamp}] [ParamWrite] {message}{Environment.NewLine}";
                File.AppendAllText(logPath, logMessage);
            }
            catch { }
        }

        [RelayCommand]
        private async Task WriteAllModifiedAsync()
        {
            if (!IsConnected)
            {
                return;
            }

            var modifiedNodes = new List<ParameterTreeNodeViewModel>();
            CollectModifiedNodes(ParameterTree, modifiedNodes);

            if (modifiedNodes.Count == 0)
            {
                StatusText = "No modified parameters to write.";
                return;
            }

            var result = await WriteNodesAsync(modifiedNodes, isWriteAll: true);
            // A cancelled confirmation has already said so in the status line.
            if (!result.ConfirmationCancelled)
            {
                StatusText = FormatParameterWriteStatus(result.Total, result.Written.Count, result.Mismatched, result.Failed, result.AbortedByDisconnect);
            }
        }

        // Writes the given modified nodes to the drone. Shared by the tree-wide Write-All and the
        // grid-filtered Write-All so a grid write can't drift from the tree write's behaviour/safety.
        public async Task<ParameterWriteResult> WriteNodesAsync(List<ParameterTreeNodeViewModel> modifiedNodes, bool isWriteAll = false)
        {
            // Returns the empty result without touching progress or flags when disconnected or
            // given nothing to write.
            if (!IsConnected || modifiedNodes.Count == 0)
            {
                return ParameterWriteResult.Nothing;
            }

            var total = modifiedNodes.Count;
            // ARMED gate: a batch, or any Write-All, needs the confirm while armed.
            if (IsArmed && (total > 1 || isWriteAll))
            {
                // The delegate is read once so the null check and the call use the same instance.
                // A disarmed vehicle, or an armed one writing a single node outside Write-All,
                // skips the dialog entirely.
                var confirm = ShowConfirmAsync;
                if (confirm is null || !await confirm(
                        "비행 중 파라미터 일괄 쓰기",
                        $"기체가 ARMED 상태입니다.\n\n{total}개 파라미터를 지금 기체에 기록합니다. 비행 중 여러 파라미터를 바꾸면 기체 동작이 즉시 달라질 수 있습니다.\n\n계속할까요?",
                        "기록")
                    || !IsConnected)
                {
                    // Puts the cached values back to each node's OriginalValue so nothing shown as
                    // pending stays in the cache.
                    RestoreConfirmedValues(modifiedNodes);
                    StatusText = confirm is null
                        ? $"⚠ ARMED 상태 — 확인 창을 표시할 수 없어 {total}개 파라미터 쓰기를 취소했습니다."
                        : $"ARMED 상태 일괄 쓰기 취소됨 — {total}개 파라미터를 기록하지 않았습니다.";
                    // A cancelled batch reports every path in the failed list, with
                    // ConfirmationCancelled set so callers can skip their own status line.
                    return new ParameterWriteResult(total, [], [], modifiedNodes.Select(n => n.FullPath).ToList(), ConfirmationCancelled: true, AbortedByDisconnect: false);
                }
            }
            IsWriteProgressVisible = true;
            WriteProgress = 0;

            // Capture everything the UI thread owns up front, so the write loop below only
            // touches plain data — no ParameterTreeNodeViewModel or other observable property
            // is read or written off the UI thread.
            var jobs = modifiedNodes
                .Select(node => (Node: node, Name: node.FullPath, Value: (float)node.Value, Registry: false))
                .ToList();

            // These lists are filled only by the write loop and read only after it completes, so
            // they need no locking.
            var written = new List<string>();
            var mismatched = new List<(string Name, float Requested, float Actual)>();
            var failed = new List<string>();
            // The flag stays set for the whole loop; a refetch requested meanwhile is recorded in
            // `_refetchDeferredDuringBulkWrite` and handled below.
            _bulkWriteInProgress = true;
            // The loop runs on a worker thread. Node updates and UI text go back through
            // Dispatcher.UIThread.Post, while the result lists are touched only by the loop.
            var abortedAt = await Task.Run(() => PerformParameterWritesAsync(jobs, written, mismatched, failed));
            _bulkWriteInProgress = false;
            IsWriteProgressVisible = false;
            // This continuation runs at a higher priority than the loop's posted node updates and
            // status texts, so the recount is queued behind them and awaited: the count sees the
            // stored values, and a caller's result line comes after the last "Writing …".
            await Dispatcher.UIThread.InvokeAsync(RecalculateModifiedCount, DispatcherPriority.Default);
            // The deferred refetch runs once here, and only if the link is still up; otherwise the
            // flag is simply cleared.
            if (_refetchDeferredDuringBulkWrite)
            {
                _refetchDeferredDuringBulkWrite = false;
                if (IsConnected)
                {
                    ScheduleParameterSetRefetch("일괄 쓰기 완료");
                }
            }

            return new ParameterWriteResult(
                total,
                written,
                mismatched,
                failed,
                ConfirmationCancelled: false,
                AbortedByDisconnect: abortedAt >= 0);
        }

        // Puts modified values that never got flown back to their saved state. Called when
        // a write attempt was abandoned (connection dropped, ARMED confirm dismissed) so
        // the grid doesn't keep showing values the drone doesn't have.
        private void RestoreConfirmedValues(IEnumerable<ParameterTreeNodeViewModel> nodes)
        {
            // Skips group nodes and paths missing from `_parameters`, and resets only the
            // dictionary entry, not the node's own Value. Setup is notified once, and only if at
            // least one entry changed.
            var touched = false;
            foreach (var node in nodes)
            {
                if (!node.IsParameter || !_parameters.ContainsKey(node.FullPath))
                {
                    continue;
                }
                _parameters[node.FullPath] = node.OriginalValue;
                touched = true;
            }
            if (touched)
            {
                Setup.NotifyConnectionChanged();
            }
        }

        /// <summary>
        /// The aborted case wins over the success and problem headers, and mismatch and failure
        /// sections are appended after whichever header applies. The nested Names helper lists at
        /// most eight names, then adds a count of the rest; eleven failures show eight names plus
        /// 3.
        /// </summary>
        private static string FormatParameterWriteStatus(int total, int writtenCount, IReadOnlyList<(string Name, float Requested, float Actual)> mismatched, IReadOnlyList<string> failed, bool aborted)
        {
            string Names(IEnumerable<string> names)
            {
                var list = names.ToList();
                var head = string.Join(", ", list.Take(8));
                return list.Count <= 8 ? head : $"{head} 외 {list.Count - 8}개";
            }
            var sb = new System.Text.StringBuilder();
            if (aborted)
            {
                // Values the vehicle stored differently still count as answered, so written 4 plus
                // mismatched 1 out of 10 reports 5 of 10.
                sb.Append($"⚠ 쓰기 중단됨 — 연결이 끊겨 {total}개 중 {writtenCount + mismatched.Count}개만 기체가 응답했습니다.");
            }
            else if (mismatched.Count == 0 && failed.Count == 0)
            {
                sb.Append($"Write completed. Succeeded: {writtenCount}/{total}");
            }
            else
            {
                sb.Append($"⚠ Write completed with problems. Succeeded: {writtenCount}/{total}");
            }
            if (mismatched.Count > 0)
            {
                sb.Append($" | 기록됐지만 기체가 다른 값을 저장: {Names(mismatched.Select(m => $"{m.Name}={m.Actual} (요청 {m.Requested})"))}");
            }
            if (failed.Count > 0)
            {
                sb.Append($" | 실패(응답 없음/미전송): {Names(failed)}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pre-order walk that keeps descending below a modified node, so nested parameters are
        /// collected too.
        /// </summary>
        private void CollectModifiedNodes(IEnumerable<ParameterTreeNodeViewModel> nodes, List<ParameterTreeNodeViewModel> modified)
        {
            foreach (var node in nodes)
            {
                if (node.IsParameter && node.IsModified)
                {
                    modified.Add(node);
                }
                CollectModifiedNodes(node.Children, modified);
            }
        }

        /// <summary>
        /// Acts only in the parameter view with a non-empty tree. The target name is cleared only
        /// after a successful match, so a later rebuild that does contain the path can still
        /// restore the selection.
        /// </summary>
        private void RestoreLastSelectedNode()
        {
            LogPhaseDebug($"[GcsX-Debug] RestoreLastSelectedNode: IsParameterView={IsParameterView}, _targetSelectedParamName={_targetSelectedParamName}, ParameterTree Count={ParameterTree?.Count ?? 0}");
            if (IsParameterView && !string.IsNullOrEmpty(_targetSelectedParamName) && ParameterTree != null && ParameterTree.Count > 0)
            {
                var node = FindAndExpandNodeByFullPath(ParameterTree, _targetSelectedParamName);
                LogPhaseDebug($"[GcsX-Debug] RestoreLastSelectedNode Search result: Found={node != null}");
                if (node != null)
                {
                    SelectedNode = node;
                    _targetSelectedParamName = null; // Clear target after successful selection
                    LogPhaseDebug($"[GcsX-Debug] SelectedNode successfully restored to: {node.FullPath}");
                }
            }
        }

        /// <summary>
        /// "All" gathers leaves from every root except the "All" root itself, and any other node
        /// gathers its own subtree. The search filter applies next, then at most one diff filter,
        /// and the grid always gets a fresh collection.
        /// </summary>
        private void UpdateGridParameters(ParameterTreeNodeViewModel? node)
        {
            var list = new List<ParameterTreeNodeViewModel>();
            if (node != null)
            {
                if (node.FullPath == "All")
                {
                    foreach (var rootNode in ParameterTree)
                    {
                        if (rootNode.FullPath != "All")
                        {
                            CollectAllLeafParameters(rootNode, list);
                        }
                    }
                }
                else
                {
                    CollectAllLeafParameters(node, list);
                }
            }

            // Trim once per pass and remember the search text this pass applied.
            var filter = GridSearchText.Trim();
            // The trimmed text is stored so the debounce logic can tell whether this pass already
            // covers the current search.
            _lastDebouncedGridSearch = filter;

            if (!string.IsNullOrEmpty(filter))
            {
                list = list.Where(p => IsSearchMatch(p.FullPath, filter)).ToList();
            }

            if (SelectedGridFilter == "Diff from Original")
            {
                list = list.Where(p => p.IsModified).ToList();
            }
            else if (SelectedGridFilter == "Diff from File")
            {
                // A row counts as differing from the file when it is flagged, or when its original
                // value and file value differ by more than 0.00001.
                list = list.Where(p => p.IsFileValueDifferent || (p.FileValue.HasValue && Math.Abs(p.OriginalValue - p.FileValue.Value) > 0.00001f)).ToList();
            }

            GridParameters = new ObservableCollection<ParameterTreeNodeViewModel>(list);
        }

        /// <summary>
        /// Adds the node itself if it is a parameter, then recurses into its children, so parameter
        /// nodes that have children contribute both.
        /// </summary>
        private void CollectAllLeafParameters(ParameterTreeNodeViewModel node, List<ParameterTreeNodeViewModel> list)
        {
            if (node.IsParameter)
            {
                list.Add(node);
            }

            foreach (var child in node.Children)
            {
                CollectAllLeafParameters(child, list);
            }
        }

        // Re-runs the display paths that compute strings from metadata, e.g. after a
        // language switch.
        private void RefreshLanguageDependentText()
        {
            UpdateGridParameters(SelectedNode);
            UpdateSelectedParameterDetails(SelectedNode);
        }

        public bool IsDroneClassRockFc => false;

        public bool IsMovingBaseRtkEnabled => SelectedDroneClass == "RockED1" || SelectedDroneClass == "RockMini";

        /// <summary>
        /// Canvas positions use 150 as the origin and 0.5 pixels per offset unit; the top view
        /// plots lateral Y across and forward X upward. For example, BaseOffsetY = -30 gives
        /// BaseCanvasX = 135.
        /// </summary>
        public double BaseCanvasX => 150.0 + BaseOffsetY * 0.5;
        public double BaseCanvasY => 150.0 - BaseOffsetX * 0.5;
        public double RoverCanvasX => 150.0 + RoverOffsetY * 0.5;
        public double RoverCanvasY => 150.0 - RoverOffsetX * 0.5;

        /// <summary>
        /// The side view keeps the same horizontal mapping and plots Z upward, so a larger Z offset
        /// moves the point up the canvas.
        /// </summary>
        public double BaseSideCanvasX => 150.0 + BaseOffsetY * 0.5;
        public double BaseSideCanvasY => 150.0 - BaseOffsetZ * 0.5;
        public double RoverSideCanvasX => 150.0 + RoverOffsetY * 0.5;
        public double RoverSideCanvasY => 150.0 - RoverOffsetZ * 0.5;

        // Applies the fixed antenna offsets mandated by the Moving Base RTK configuration.
        private void ApplyMovingBaseRtkParameters()
        {
            // These ±0.30 Y offsets and the EK3_SRC1_POSZ value of 3 are the exact values
            // UpdateDroneConfigFromParameters tests for, so changing them here means changing that
            // check too.
            SetParameterDirectly("GPS1_POS_X", 0.0f);
            SetParameterDirectly("GPS1_POS_Y", -0.30f);
            SetParameterDirectly("GPS1_POS_Z", 0.0f);

            SetParameterDirectly("GPS2_POS_X", 0.0f);
            SetParameterDirectly("GPS2_POS_Y", 0.30f);
            SetParameterDirectly("GPS2_POS_Z", 0.0f);

            // Common settings for Moving Base
            SetParameterDirectly("EK3_SRC1_POSZ", 3.0f);

            // RockED1-only settings
            if (SelectedDroneClass == "RockED1")
            {
                SetParameterDirectly("GPS1_GNSS_MODE", 77.0f);
                SetParameterDirectly("GPS2_GNSS_MODE", 77.0f);
            }

            // Synchronize local UI coordinate mapping without triggering recursive updates
            SyncAntennaOffsetsFromParameters();
        }

        /// <summary>
        /// Offsets are shown with one decimal, and the labels read them as centimetres.
        /// </summary>
        public string BaseOffsetDetails => $"Base (X: {BaseOffsetX:0.0}cm, Y: {BaseOffsetY:0.0}cm, Z: {BaseOffsetZ:0.0}cm)";
        public string RoverOffsetDetails => $"Rover (X: {RoverOffsetX:0.0}cm, Y: {RoverOffsetY:0.0}cm, Z: {RoverOffsetZ:0.0}cm)";

        // Determines drone class and Moving Base RTK configuration based on current parameters.
        public void UpdateDroneConfigFromParameters()
        {
            // Without R_DRONE_ID the method stops here, leaving the current class, RTK flag and
            // offsets untouched.
            HasDroneIdParam = _parameters.ContainsKey("R_DRONE_ID");
            if (!HasDroneIdParam) return;

            // Check if Moving Base RTK is configured
            if (_parameters.TryGetValue("GPS1_POS_Y", out var gps1Y) && Math.Abs(gps1Y - (-0.30f)) < 0.001f &&
                _parameters.TryGetValue("GPS2_POS_Y", out var gps2Y) && Math.Abs(gps2Y - 0.30f) < 0.001f &&
                _parameters.TryGetValue("EK3_SRC1_POSZ", out var posZ) && Math.Abs(posZ - 3.0f) < 0.001f)
            {
                IsMovingBaseRtkSelected = true;

                // Determine drone class by GNSS mode (RockED1 uses GNSS_MODE=77).
                if (_parameters.TryGetValue("GPS1_GNSS_MODE", out var mode1) && Math.Abs(mode1 - 77.0f) < 0.001f &&
                    _parameters.TryGetValue("GPS2_GNSS_MODE", out var mode2) && Math.Abs(mode2 - 77.0f) < 0.001f)
                {
                    SelectedDroneClass = "RockED1";
                }
                else
                {
                    SelectedDroneClass = "RockMini";
                }
            }
            else
            {
                // Default class determination without Moving Base.
                if (_parameters.TryGetValue("GPS1_GNSS_MODE", out var mode1) && Math.Abs(mode1 - 77.0f) < 0.001f &&
                    _parameters.TryGetValue("GPS2_GNSS_MODE", out var mode2) && Math.Abs(mode2 - 77.0f) < 0.001f)
                {
                    SelectedDroneClass = "RockED1";
                }
                else
                {
                    SelectedDroneClass = null;
                }

                IsMovingBaseRtkSelected = false;
            }

            // Offsets are synced after the class and RTK flag are set, so the canvas reflects the
            // parameters just read.
            SyncAntennaOffsetsFromParameters();
            SyncInsOffsetsFromParameters();
        }

        public void SyncAntennaOffsetsFromParameters()
        {
            // Returns at once when a sync is already running, so a call triggered while the
            // offsets below are being assigned does nothing.
            if (_isSyncingAntennaOffsets) return;
            _isSyncingAntennaOffsets = true;

            try
            {
                // Each offset is set only if its parameter exists, and metres are scaled to the
                // displayed units by 100. A missing parameter keeps its previous offset.
                if (_parameters.TryGetValue("GPS1_POS_X", out var posX)) { BaseOffsetX = posX * 100.0f; }
                if (_parameters.TryGetValue("GPS1_POS_Y", out var posY)) { BaseOffsetY = posY * 100.0f; }
                // Z is negated for display; GPS1_POS_Z = 0.05 gives BaseOffsetZ = -5.
                if (_parameters.TryGetValue("GPS1_POS_Z", out var posZ)) { BaseOffsetZ = -posZ * 100.0f; }

                if (_parameters.TryGetValue("GPS2_POS_X", out var posX2)) { RoverOffsetX = posX2 * 100.0f; }
                if (_parameters.TryGetValue("GPS2_POS_Y", out var posY2)) { RoverOffsetY = posY2 * 100.0f; }
                if (_parameters.TryGetValue("GPS2_POS_Z", out var posZ2)) { RoverOffsetZ = -posZ2 * 100.0f; }

                // The canvas properties are computed expressions without their own notifications,
                // so they are raised here after all six offsets are assigned.
                OnPropertyChanged(nameof(BaseCanvasX));
                OnPropertyChanged(nameof(BaseCanvasY));
                OnPropertyChanged(nameof(RoverCanvasX));
                OnPropertyChanged(nameof(RoverCanvasY));
                OnPropertyChanged(nameof(BaseSideCanvasX));
                OnPropertyChanged(nameof(BaseSideCanvasY));
                OnPropertyChanged(nameof(RoverSideCanvasX));
                OnPropertyChanged(nameof(RoverSideCanvasY));
            }
            finally
            {
                _isSyncingAntennaOffsets = false;
            }
        }

        // The values the currently loaded file provided, for the grid's file column.
        public IReadOnlyDictionary<string, float> LoadedFileValues => _fileLoadedValues;

        // Names of file values that did NOT match the connected vehicle's params.
        public IReadOnlyList<string> FileUnmatchedParams => _fileUnmatched;

        // The key deciding which file may load on this drone: vehicle type, firmware git hash
        // and board type.
        private ParamFileHeader BuildConnectedHeader()
        {
            // A vehicle type of 0 gives null; otherwise the value is cast to MAV_TYPE and its enum
            // name is used.
            var vehicle = _mavLinkService.VehicleType != 0
                ? ((MAV_TYPE)_mavLinkService.VehicleType).ToString()
                : null;
            // An empty or null firmware hash gives null; otherwise the hash gets a "git-" prefix.
            var gitHash = string.IsNullOrEmpty(_mavLinkService.CurrentFirmwareGitHash)
                ? null
                : "git-" + _mavLinkService.CurrentFirmwareGitHash;
            // BRD_TYPE is rounded to an integer string, so 3.0 becomes "3"; a missing BRD_TYPE
            // gives null.
            string? board = _parameters.TryGetValue("BRD_TYPE", out var brd)
                ? ((int)Math.Round(brd)).ToString()
                : null;
            return new ParamFileHeader(vehicle, gitHash, board);
        }
    }
}
