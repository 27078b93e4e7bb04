/*
 * Declares the nested result, state and interop types this partial view model uses, plus the loop
 * that reconnects after a vehicle reboot. That loop waits three seconds, then retries the
 * connection on the UI thread every two seconds until it connects, a deadline passes or the token
 * is cancelled. Whatever the outcome, it clears IsReconnectingAfterReboot at the end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GcsX.Utils;

namespace GcsX.ViewModels;

public partial class MainViewModel
{
    /// <summary>Outcome of a parameter write batch.</summary>
    public sealed record ParameterWriteResult(
        int Total,
        IReadOnlyList<string> Written,
        IReadOnlyList<(string Name, float Sent, float Read)> Mismatched,
        IReadOnlyList<string> Failed,
        bool ConfirmationCancelled,
        bool AbortedByDisconnect)
    {
        /// <summary>
        /// Shared empty result with a zero total, no names and both flags false, so no new empty
        /// instance has to be built.
        /// </summary>
        public static readonly ParameterWriteResult Nothing = new ParameterWriteResult(
            0,
            Array.Empty<string>(),
            Array.Empty<(string Name, float Sent, float Read)>(),
            Array.Empty<string>(),
            false,
            false);
    }

    private struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;

        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit value; for example, high 1 and low 5 gives
        /// 4294967301.
        /// </summary>
        public ulong ToTicks() => ((ulong)dwHighDateTime << 32) | dwLowDateTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;

        public MEMORYSTATUSEX()
        {
            // Sets dwLength to the marshalled size of this class, because the native call reads
            // that field to recognise the structure.
            dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        }
    }

    private sealed class BatteryAlarmState
    {
        public readonly LevelDebouncer Level = new LevelDebouncer(3000L);
        public DateTime LastWarningTime = DateTime.MinValue;
        public int LastWarningLevel;

        /// <summary>
        /// Resets the debouncer and sets the last warning time to DateTime.MinValue, so any later
        /// warning counts as long past, with level 0.
        /// </summary>
        public void Reset()
        {
            Level.Reset();
            LastWarningTime = DateTime.MinValue;
            LastWarningLevel = 0;
        }
    }

    private readonly record struct RepositionTarget(double Lat, double Lon, float Alt);

    private sealed class PendingCommand
    {
        public PendingCommand(CommandSupersede.CommandGroup group)
        {
            Group = group;
        }

        /// <summary>
        /// Each pending command owns its own source, so cancelling one leaves the others running.
        /// </summary>
        public CancellationTokenSource Cts { get; } = new CancellationTokenSource();

        public CommandSupersede.CommandGroup Group { get; }
    }

    public readonly record struct CommandAckOutcome(MAVLink.MAV_RESULT? Result, bool Superseded);

    /// <summary>
    /// Waits for the vehicle to come back after a reboot and retries the
    /// connection every couple of seconds until it succeeds, the deadline
    /// passes or the token is cancelled.
    /// </summary>
    private async Task ReconnectAfterRebootAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), token);
            // The deadline is counted in UTC from after the initial delay, not from when the
            // method was called.
            var deadline = DateTime.UtcNow.AddSeconds(RebootReconnectTimeoutSeconds);
            int attempt = 0;
            while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                // Checked before the counter goes up, so an already restored link ends the loop
                // without another attempt.
                if (IsConnected)
                    break;

                attempt++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText = $"재부팅 후 재연결 시도 중... ({attempt})";
                });
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsSerialConnection)
                        RefreshPorts();
                });

                try
                {
                    // Exceptions from ConnectAsync are swallowed, so a failed attempt only leads
                    // to the next pass of the loop.
                    await Dispatcher.UIThread.InvokeAsync(async () => await ConnectAsync());
                }
                catch
                {
                }

                if (IsConnected)
                    break;

                // Cancellation during this pause throws OperationCanceledException, which skips
                // the final status message.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Also runs when the deadline expires or the loop condition sees the token
                // cancelled.
                StatusText = IsConnected
                    ? "재부팅 후 재연결되었습니다."
                    : $"재부팅 후 {RebootReconnectTimeoutSeconds}초 내에 재연결하지 못했습니다. 수동으로 연결해 주세요.";
            });
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsReconnectingAfterReboot = false);
        }
    }
}
