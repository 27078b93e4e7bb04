using System;
using System.Threading.Tasks;

namespace GcsX.Utils;

/// <summary>
/// Sends items on a background task while keeping only the most recent request: Submit never
/// waits for the send, and at most one send is ever in flight.
///
/// <para>
/// A newer item replaces one that is merely queued, so items should be complete, absolute
/// requests that subsume any they replace.
/// </para>
///
/// <para>
/// The single drain loop keeps sends in order: an older item can never land after a newer one.
/// </para>
/// </summary>
public sealed class LatestWinsSender<T>
{
    private readonly Action<T> _send;
    private T _pending = default!;
    private bool _hasPending;
    private bool _draining;
    private readonly object _lock = new();

    public LatestWinsSender(Action<T> send) => _send = send;

    public void Submit(T item)
    {
        lock (_lock)
        {
            _pending = item;
            _hasPending = true;
            // The flag is checked and set under the same lock, so only one caller ever starts a
            // Drain task.
            if (_draining)
                return; // the in-flight Drain loop owns the queue and will pick this up
            _draining = true;
        }
        // Started outside the lock so Submit never blocks on the send and never holds the lock
        // while the task is scheduled.
        Task.Run(Drain);
    }

    private void Drain()
    {
        while (true)
        {
            T item;
            lock (_lock)
            {
                if (!_hasPending)
                {
                    // _draining is cleared under the same lock that Submit checks, so an item
                    // submitted concurrently either gets taken here or starts a new Drain.
                    _draining = false;
                    break;
                }
                item = _pending;
                _pending = default!;
                _hasPending = false;
            }

            try
            {
                // Runs outside the lock, so a slow send never blocks Submit; an item submitted
                // during it replaces any waiting one and is picked up by the next loop pass.
                _send(item);
            }
            catch
            {
                // fire-and-forget: one item's failure must not strand the queue
            }
        }
    }
}
