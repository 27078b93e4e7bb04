/*
 * Writes a list of parameter jobs to the vehicle one at a time over MAVLink and sorts each name
 * into the caller's written, mismatched or failed list. Before each job it registers a
 * TaskCompletionSource in _pendingWriteEchoes under the parameter name, sends the set, and races
 * that task against a per-attempt timeout. Whatever value comes back is stored in _parameters and
 * pushed to the tree node. All UI state changes are posted to the UI thread. The file also
 * declares a sequential-layout struct matching the Win32 PROCESS_MEMORY_COUNTERS fields.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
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
    /// Writes jobs strictly in order, one name at a time; each gets up to 4 sends and ends as
    /// written, mismatched or failed. Progress is reported per job, so 3 jobs step through 1/3,
    /// 2/3, 3/3. Returns the index where the link dropped, or -1 when every job was tried.
    /// </summary>
    private async Task<int> PerformParameterWritesAsync(List<(ParameterTreeNodeViewModel Node, string Name, float Value, bool Registry)> jobs,
        List<string> written, List<(string Name, float Requested, float Actual)> mismatched, List<string> failed)
    {
        int total = jobs.Count;
        // -1 means no abort; otherwise it holds the index of the first job that was never tried.
        int abortedAt = -1;
        for (int i = 0; i < total; i++)
        {
            // The link is checked before each job, so a drop stops the run and the rest of the
            // jobs are marked failed after the loop.
            if (!IsConnected)
            {
                abortedAt = i;
                break;
            }

            var (_, paramName, paramValue, isRegistry) = jobs[i];

            float? stored = null;
            // One receipt per job, shared across every retry of the same name.
            var tcs = new TaskCompletionSource<float>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The receipt is registered before the first send, so a fast echo is not lost. The
            // indexer replaces any earlier entry for the same name.
            _pendingWriteEchoes[paramName] = tcs;

            for (int attempt = 1; attempt <= 4 && !stored.HasValue; attempt++)
            {
                if (!IsConnected) break;

                // The posted lambda runs later, so the attempt number is copied in case the loop
                // counter has moved on by then.
                int shownAttempt = attempt;
                Dispatcher.UIThread.Post(() =>
                {
                    WriteProgressText = $"Writing {paramName} ({i + 1}/{total})...";
                    StatusText = $"Writing {paramName} to {paramValue} (attempt {shownAttempt})...";
                });

                LogParameterWrite($"Attempting to write {paramName} to {paramValue} (attempt {attempt})");
                _mavLinkService.SendParameterSetOnce(paramName, paramValue);

                // Each attempt waits at most ParamWriteAttemptTimeoutMs. Losing the race only
                // logs; the loop then sends again until the fourth attempt.
                Task completed = await Task.WhenAny(tcs.Task, Task.Delay(ParamWriteAttemptTimeoutMs));

                if (completed == tcs.Task)
                {
                    stored = await tcs.Task;
                }
                else
                {
                    LogParameterWrite($"Timeout waiting for PARAM_VALUE for {paramName} (attempt {attempt})");
                }
            }

            // Removing by key and value deletes the entry only if it still maps to this job's
            // receipt.
            _pendingWriteEchoes.TryRemove(new KeyValuePair<string, TaskCompletionSource<float>>(paramName, tcs));

            if (stored.HasValue)
            {
                float storedValue = stored.Value;
                var proposedNode = jobs[i].Node;

                // Update the local mirror with the value the vehicle stored.
                _parameters[paramName] = storedValue;

                // A reply still counts as a mismatch when the stored value fails this comparison,
                // which also takes the registry flag.
                if (ParameterEchoCheck.Matches(paramValue, storedValue, isRegistry))
                {
                    written.Add(paramName);
                    LogParameterWrite($"Successfully wrote {paramName} to {paramValue}. Autopilot returned value: {storedValue}");
                }
                else
                {
                    // A real discrepancy the autopilot reported itself —
                    // surface loudly, never treat as success.
                    mismatched.Add((paramName, paramValue, storedValue));
                    LogParameterWrite($"Vehicle answered {paramName} but stored {storedValue} instead of {paramValue}");
                }

                Dispatcher.UIThread.Post(() => proposedNode.UpdateValue(storedValue));
            }
            else
            {
                failed.Add(paramName);
                LogParameterWrite($"Failed to write parameter {paramName} after 4 attempts.");
            }

            // With 3 jobs, finishing index 0 gives 1/3 ≈ 0.333. An empty job list never reaches
            // this line and returns -1.
            double currentProgress = (double)(i + 1) / total;
            Dispatcher.UIThread.Post(() => WriteProgress = currentProgress);
        }

        // For example, with 5 jobs and the link lost before index 2, jobs 2, 3 and 4 are added to
        // failed and 2 is returned.
        if (abortedAt >= 0)
            for (int j = abortedAt; j < total; j++)
                failed.Add(jobs[j].Name);

        return abortedAt;
    }
    /// <summary>
    /// Field order and types must stay as declared, because the sequential layout has to match the
    /// native structure. The nuint fields take the process pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_MEMORY_COUNTERS
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
    }
}
