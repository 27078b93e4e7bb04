/*
 * Saves, loads, compares and applies parameter files, and adds undo/redo for parameter edits plus
 * a one-click fix for a parameter suggestion. Saving writes only the confirmed snapshot, not
 * unwritten edits, and marks the file when the download was incomplete. Loading while connected
 * keeps the file values in _fileLoadedValues and sets each tree node's FileValue for side-by-side
 * comparison, leaving vehicle values untouched; loading while disconnected writes the values
 * straight into _parameters and rebuilds the tree. ApplyAllFileValues then copies FileValue into
 * each node's ValueText, and undo/redo move one action at a time between _paramUndoStack and
 * _paramRedoStack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.Models;
using GcsX.Utils;
using MAVLink;

namespace GcsX.ViewModels
{
    public partial class MainViewModel
    {
        [RelayCommand]
        private async Task SaveToFileAsync()
        {
            // With no picker delegate set the command does nothing and leaves StatusText
            // unchanged.
            if (SaveFilePickerAsync == null) return;
            try
            {
                // 장착 상태(실시간 값 포함)가 아니라 사용자가 확인·쓰기 완료한 값만 저장.
                var confirmed = GetConfirmedParameterSnapshot();
                // ModifiedCount counts edits not yet written; they are not in the confirmed
                // snapshot, so the status text warns about them.
                string editNote = ModifiedCount > 0
                    ? $" {ModifiedCount} unwritten edit(s) NOT included (vehicle values saved)."
                    : "";

                // Determine default file name
                string platePrefix = "Unknown";
                // The prefix comes from R_DRONE_CLASS rounded to an integer, e.g. 1.4 gives 1 and
                // "ED1", 2.0 gives "AG1"; any other value or a missing parameter keeps "Unknown".
                if (_parameters.TryGetValue("R_DRONE_CLASS", out float classVal))
                {
                    int c = (int)Math.Round(classVal);
                    if (c == 1) platePrefix = "ED1";
                    else if (c == 2) platePrefix = "AG1";
                }

                string shortDate = DateTime.Now.ToString("yyyyMMdd");
                // The default name has the form "AG1_yyyyMMdd.param" in local time.
                string defaultFileName = $"{platePrefix}_{shortDate}.param";

                // A null stream means the user cancelled; nothing is written and the status is not
                // touched.
                var stream = await SaveFilePickerAsync(defaultFileName);
                if (stream != null)
                {
                    // 다운로드 미완료 상태의 파일을 완전한 실기체 백업으로 오인하지 않도록
                    // 파일에 표식을 기록한다(이후 불러오기에서 경고 표시).
                    string? incompleteMarker = null;
                    // The marker is written only when connected and the vehicle's reported total
                    // is known and larger than what was received, e.g. 850 received of 900 gives
                    // "850/900".
                    if (IsConnected && _knownParamCount > 0 && _parameters.Count < _knownParamCount)
                        incompleteMarker = $"{_parameters.Count}/{_knownParamCount}";

                    var fileService = new FileService();
                    int count = fileService.SaveParameters(
                        stream,
                        confirmed,
                        _metadataService,
                        IsConnected ? BuildConnectedHeader() : null,
                        incompleteMarker);
                    // count is the number FileService reports writing, so it can be smaller than
                    // the snapshot after its filtering.
                    StatusText = incompleteMarker != null
                        ? $"WARNING: saved {count} parameters from an INCOMPLETE download ({incompleteMarker}); this is not a full backup.{editNote}"
                        : $"Saved {count} parameters (calibration/device-id/read-only filtered).{editNote}";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the picker, the stream or FileService ends here as status
                // text; nothing is rethrown.
                StatusText = "Save failed: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task LoadFromFileAsync()
        {
            if (OpenFilePickerAsync == null) return;
            try
            {
                var stream = await OpenFilePickerAsync();
                if (stream != null)
                {
                    var fileService = new FileService();
                    var result = fileService.LoadParametersDetailed(stream, _metadataService);
                    var parsedParams = result.Values;

                    // Each diagnostic from the parse result adds one warning; they are later
                    // joined with " | " after the status.
                    var warnings = new List<string>();
                    if (result.IncompleteMarker != null)
                        warnings.Add("file was saved from an INCOMPLETE download (" + result.IncompleteMarker + ")");
                    if (result.SkippedLines.Count > 0)
                        warnings.Add($"{result.SkippedLines.Count} unreadable line(s) skipped (first: {result.SkippedLines[0]})");
                    if (result.Duplicates.Count > 0)
                        warnings.Add($"{result.Duplicates.Count} duplicate(s), last value used (e.g. {result.Duplicates[0]})");
                    if (result.CommaDecimalLines > 0)
                        warnings.Add($"{result.CommaDecimalLines} value(s) used a decimal comma");

                    // Connected: file values are kept only for comparison. Disconnected: they
                    // overwrite _parameters directly.
                    if (IsConnected)
                    {
                        // Beginner-facing mismatch check: a file from another airframe or
                        // a different firmware silently diffs everything otherwise.
                        if (result.Header != null)
                        {
                            // The header check runs only when the file carries a header; a
                            // mismatch is inserted first so it leads the warning text.
                            var mismatches = result.Header.Mismatches(BuildConnectedHeader());
                            if (mismatches.Count > 0)
                                warnings.Insert(0, "FILE FROM A DIFFERENT VEHICLE? " + string.Join("; ", mismatches));
                        }
                        // Order matters: RefreshFileMatching reads _fileLoadedValues and fills
                        // _fileUnmatched, which the grid refresh and the counts below depend on.
                        _fileLoadedValues = parsedParams;
                        RefreshFileMatching();
                        UpdateGridParameters(SelectedNode);
                        HasFileValues = parsedParams.Count > 0;
                        int unmatched = _fileUnmatched.Count;
                        int matched = parsedParams.Count - unmatched;
                        // Near-total mismatch is almost always the wrong vehicle.
                        string status = $"Loaded file: matched {matched} / unmatched {unmatched}.";
                        // Warns when more than 20% of file names are unknown: 100 parameters with
                        // 21 unmatched gives 105 > 100 and "21%"; 20 unmatched gives 100, no
                        // warning.
                        if (parsedParams.Count > 0 && unmatched * 5 > parsedParams.Count)
                            warnings.Insert(0, $"{unmatched * 100 / parsedParams.Count}% of file parameters do not exist on this vehicle - likely the wrong vehicle or firmware");
                        StatusText = warnings.Count > 0 ? status + " WARNING: " + string.Join(" | ", warnings) : status;
                    }
                    else
                    {
                        int count = 0;
                        // 파일은 이미 fileService에서 현재 펌웨어 메타데이터 기준으로 필터링되어
                        // 보정값/운용 모드/읽기 전용/장치 식별자가 제거된 상태임.
                        // 여기서는 추가 필터 없이 그대로 반영한다.
                        foreach (var kvp in parsedParams)
                        {
                            // Names in the file overwrite or add entries; parameters absent from
                            // the file keep their current value.
                            _parameters[kvp.Key] = kvp.Value;
                            count++;
                        }
                        string status = $"Loaded {count} parameters from file (filtered calibration/device-id/read-only).";
                        StatusText = warnings.Count > 0 ? status + " WARNING: " + string.Join(" | ", warnings) : status;
                        // The tree is rebuilt last so it shows the values just written.
                        RebuildTree();
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText = "Load failed: " + ex.Message;
            }
        }

        public void ReapplyFileValuesToTree()
        {
            // Does nothing until a file has been loaded into _fileLoadedValues.
            if (_fileLoadedValues == null) return;
            RefreshFileMatching();
        }

        private void RefreshFileMatching()
        {
            // Callers must make sure _fileLoadedValues is not null; the null-forgiving operator
            // does not check it.
            var loadedParams = _fileLoadedValues!;
            SetFileValues(ParameterTree, loadedParams);

            // 파일에 있지만 이 기체에 없는 이름(다른 함종/버전 파일의 신호).
            var vehicleNames = new System.Collections.Generic.HashSet<string>(_parameters.Keys, StringComparer.OrdinalIgnoreCase);
            _fileUnmatched = loadedParams.Keys
                .Where(k => !vehicleNames.Contains(k))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Walks the whole tree, setting FileValue on every parameter node or clearing it, so
        /// values from an earlier file never linger.
        /// </summary>
        private void SetFileValues(IEnumerable<ParameterTreeNodeViewModel> nodes, Dictionary<string, float> loadedParams)
        {
            foreach (var node in nodes)
            {
                if (node.IsParameter)
                {
                    if (loadedParams.TryGetValue(node.FullPath, out float fileVal))
                    {
                        node.FileValue = fileVal;
                    }
                    else
                    {
                        node.FileValue = null;
                    }
                }

                // Recurses into children whether or not the node itself is a parameter.
                if (node.Children.Count > 0)
                {
                    SetFileValues(node.Children, loadedParams);
                }
            }
        }

        [RelayCommand]
        private void ApplyAllFileValues()
        {
            var skipped = new List<string>();
            ApplyFileValuesRecursive(ParameterTree, skipped);
            UpdateGridParameters(SelectedNode); // refresh grid rows after bulk apply
            // ApplyFileValuesRecursive mutates ValueText directly, so the modified
            // count is recalculated once here instead of per node.
            RecalculateModifiedCount();
            // The message lists at most five skipped names, followed by ", ..." when there are
            // more.
            StatusText = skipped.Count > 0
                ? $"Applied file values; {skipped.Count} skipped because the value is fractional for an enum/bitmask parameter: {string.Join(", ", skipped.Take(5))}{(skipped.Count > 5 ? ", ..." : "")}"
                : "Applied all loaded file values to parameters.";
        }

        private void ApplyFileValuesRecursive(IEnumerable<ParameterTreeNodeViewModel> nodes, List<string> skipped)
        {
            foreach (var node in nodes)
            {
                if (node.IsParameter)
                {
                    if (node.FileValue.HasValue)
                    {
                        // A fractional file value on an enum/bitmask node is left unapplied and
                        // only reported.
                        if (node.HasFractionalFileValue)
                            skipped.Add(node.FullPath);
                        else
                            node.ValueText = node.FileValue.Value.ToString("R", System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                if (node.Children.Count > 0)
                {
                    ApplyFileValuesRecursive(node.Children, skipped);
                }
            }
        }

        [RelayCommand]
        private void ToggleOriginalFilter()
        {
            // From any other filter this switches to "Diff from Original"; only a second press
            // returns to "Show All".
            SelectedGridFilter = SelectedGridFilter == "Diff from Original" ? "Show All" : "Diff from Original";
        }

        [RelayCommand]
        private void ToggleFileFilter()
        {
            SelectedGridFilter = SelectedGridFilter == "Diff from File" ? "Show All" : "Diff from File";
        }

        [RelayCommand]
        private void ShowAllFilter()
        {
            SelectedGridFilter = "Show All";
        }

        // 파라미터 값 되돌리기/다시 실행
        public bool CanUndoParam => _paramUndoStack.Count > 0;
        public bool CanRedoParam => _paramRedoStack.Count > 0;

        private void UpdateParamCommandStates()
        {
            // Posted to the UI thread so the commands re-read CanUndoParam/CanRedoParam there
            // instead of on the calling thread.
            Dispatcher.UIThread.Post(() =>
            {
                UndoParamCommand.NotifyCanExecuteChanged();
                RedoParamCommand.NotifyCanExecuteChanged();
            });
        }

        [RelayCommand(CanExecute = nameof(CanUndoParam))]
        public void UndoParam()
        {
            if (_paramUndoStack.Count == 0) return;
            // The flag stays true while ValueText is set below and is cleared in finally even if
            // that throws.
            _isUndoingOrRedoingParam = true;
            try
            {
                // The action is moved to the redo stack before it is applied, so Redo can replay
                // it.
                var action = _paramUndoStack.Pop();
                _paramRedoStack.Push(action);

                // A parameter with no tree node gets the old value written straight into
                // _parameters.
                var node = FindNodeByFullPath(ParameterTree, action.Name);
                if (node != null)
                {
                    node.ValueText = action.OldValue.ToString("R", System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    _parameters[action.Name] = action.OldValue;
                }
                PlanStatusText = $"파라미터 {action.Name} 값 복원됨 ({action.NewValue} -> {action.OldValue})";
            }
            finally
            {
                _isUndoingOrRedoingParam = false;
                UpdateParamCommandStates();
            }
        }

        [RelayCommand(CanExecute = nameof(CanRedoParam))]
        public void RedoParam()
        {
            if (_paramRedoStack.Count == 0) return;
            _isUndoingOrRedoingParam = true;
            try
            {
                // Mirror of UndoParam: the action returns to the undo stack and NewValue is
                // applied.
                var action = _paramRedoStack.Pop();
                _paramUndoStack.Push(action);

                var node = FindNodeByFullPath(ParameterTree, action.Name);
                if (node != null)
                {
                    node.ValueText = action.NewValue.ToString("R", System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    _parameters[action.Name] = action.NewValue;
                }
                PlanStatusText = $"파라미터 {action.Name} 값 재적용됨 ({action.OldValue} -> {action.NewValue})";
            }
            finally
            {
                _isUndoingOrRedoingParam = false;
                UpdateParamCommandStates();
            }
        }

        // ------------------------------------------------------------------
        // 파라미터 설정 제안 (MovingBase RTK 등)
        // ------------------------------------------------------------------

        public bool HasParameterSuggestion => ActiveParameterSuggestion != null;

        private static bool IsSuggestionParameter(string name)
        {
            return string.Equals(name, "COMPASS_ENABLE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "EK3_SRC1_YAW", StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshParameterSuggestions()
        {
            // Without the moving-base RTK selection no suggestion is shown.
            if (!IsMovingBaseRtkSelected)
            {
                ActiveParameterSuggestion = null;
                return;
            }

            var flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            {
                ["MovingBaseRtk"] = true
            };
            // Only the first suggestion the service returns is kept; null when it returns none.
            ActiveParameterSuggestion = _parameterSuggestionService.Value
                .Evaluate(flags, _parameters)
                .FirstOrDefault();
        }

        [RelayCommand(CanExecute = nameof(CanApplyParameterSuggestion))]
        private void ApplyParameterSuggestion()
        {
            var suggestion = ActiveParameterSuggestion;
            // Rechecked here because the command can run without re-querying
            // CanApplyParameterSuggestion.
            if (suggestion == null || !IsConnected) return;

            // Each fix is sent straight to the vehicle; the status text then says confirmation is
            // awaited.
            foreach (var fix in suggestion.Fixes)
                SetParameterDirect(fix.Parameter, fix.RecommendedValue);

            StatusText = $"{suggestion.Title}: 권장값 {suggestion.Fixes.Count}개를 전송했습니다. " +
                         $"기체 확인 응답을 기다립니다.";
            // Re-evaluated right away against _parameters so the suggestion banner follows the
            // current values.
            RefreshParameterSuggestions();
        }

        private bool CanApplyParameterSuggestion()
        {
            return IsConnected && ActiveParameterSuggestion != null;
        }


    }
}
