/*
 * Speaks text through the Windows SAPI voice COM object on one background thread, fed by a bounded
 * priority queue. SpeakAsync enqueues under the shared `_sync` lock and pulses the worker, which
 * waits on that lock, dequeues one utterance and speaks it outside the lock. Critical entries go
 * ahead of non-critical ones, exact duplicates collapse, and only non-critical entries expire by
 * age. Stop empties the queue and purges current speech, and turning IsEnabled off calls Stop.
 */
using System.Reflection;
using System.Threading;

namespace GcsX.Services;

public class TtsService
{
    private const int MaxQueued = 8;
    private const long MaxAgeMs = 10_000;
    private const int SpeakTimeoutMs = 15_000;
    private const int SpeakAsyncFlag = 1;
    private const int SpeakPurgeFlag = 3;

    private readonly object _sync = new();
    private readonly TtsUtteranceQueue _queue = new(MaxQueued, MaxAgeMs);
    private Thread? _worker;
    /// <summary>
    /// Volatile because SpeakAsync reads it before taking the lock while the worker reads it on
    /// another thread.
    /// </summary>
    private volatile bool _isEnabled = true;
    /// <summary>
    /// Stays null off Windows or when COM creation fails, so SpeakAsync returns early, the worker
    /// never starts, and the worker's non-null assertion holds.
    /// </summary>
    private dynamic? _voice;

    public static TtsService Instance { get; } = new();

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            if (!value)
                Stop();
        }
    }

    public TtsService()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var type = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (type != null)
                {
                    var voice = Activator.CreateInstance(type);
                    if (voice != null)
                    {
                        TrySelectKoreanVoice(voice);
                        _voice = voice;
                    }
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    private static void TrySelectKoreanVoice(object voice)
    {
        try
        {
            // Asks SAPI for installed voices whose Language attribute matches KoreanLcid; with no
            // match the default voice stays selected.
            var voices = ((dynamic)voice).GetVoices($"Language={KoreanLcid}", string.Empty);
            if (voices == null)
                return;
            int count = (int)voices.Count;
            if (count < 1)
                return;
            var first = voices.Item(0);
            // Voice holds an object reference, so it is set through a by-reference property put
            // rather than a plain assignment.
            voice.GetType().InvokeMember("Voice", BindingFlags.PutRefDispProperty, null, voice, new object[] { first });
        }
        catch
        {
            // ignore
        }
    }
    private const string KoreanLcid = "412";

    public void SpeakAsync(string text, bool critical = false)
    {
        if (!_isEnabled || string.IsNullOrWhiteSpace(text) || _voice is null)
            return;

        lock (_sync)
        {
            // A rejected duplicate or overflow returns before the pulse, so the worker is not
            // woken for nothing.
            if (!_queue.Enqueue(text, critical, Environment.TickCount64))
                return;
            EnsureWorkerStartedLocked();
            Monitor.Pulse(_sync);
        }
    }

    public void Stop()
    {
        lock (_sync) { _queue.Clear(); }
        try
        {
            if (_voice is not null)
            {
                // An empty string with the purge flag cancels speech in progress, which also lets
                // a pending WaitUntilDone in the worker return.
                _voice.Speak(string.Empty, SpeakPurgeFlag);
            }
        }
        catch
        {
            // ignore
        }
    }

    private void EnsureWorkerStartedLocked()
    {
        // Runs only under `_sync`, so at most one worker is created; it is a background thread and
        // does not keep the process alive.
        if (_worker != null)
            return;

        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "TtsSpeaker"
        };
        _worker.Start();
    }

    private void WorkerLoop()
    {
        while (true)
        {
            string text;
            lock (_sync)
            {
                // Loops because Wait can return while another path has emptied the queue.
                while (_queue.Count == 0)
                    Monitor.Wait(_sync);

                var next = _queue.TryDequeue(Environment.TickCount64);
                // The entry is already removed here, so a stale entry or a disabled service simply
                // discards it and waits again.
                if (!_isEnabled || next is null)
                    continue;
                text = next;
            }

            try
            {
                _voice!.Speak(text, SpeakAsyncFlag);
                // Blocking keeps utterances from overlapping, capped at SpeakTimeoutMs per
                // utterance.
                _voice!.WaitUntilDone(SpeakTimeoutMs);
            }
            catch
            {
                // ignore
            }
        }
    }
}

public sealed class TtsUtteranceQueue
{
    private readonly int _maxQueued;
    private readonly long _maxAgeMs;
    private readonly List<Item> _items = new();

    public TtsUtteranceQueue(int maxQueued, long maxAgeMs)
    {
        _maxQueued = maxQueued;
        _maxAgeMs = maxAgeMs;
    }

    public int Count => _items.Count;

    public bool Enqueue(string text, bool critical, long nowMs)
    {
        // Collapse exact duplicates (same string).
        var dupIndex = _items.FindIndex(i => string.Equals(i.Text, text, StringComparison.Ordinal));
        if (dupIndex >= 0)
        {
            // Keep the newer critical request; otherwise collapse duplicate.
            if (!critical || _items[dupIndex].Critical)
                return false;
            _items.RemoveAt(dupIndex);
        }

        // With eight critical entries queued, a new critical entry is still added (count nine),
        // while a non-critical one is rejected.
        if (_items.Count >= _maxQueued)
        {
            var dropIndex = _items.FindIndex(i => !i.Critical);
            if (dropIndex >= 0)
                _items.RemoveAt(dropIndex);
            else if (!critical)
                return false;
        }

        var item = new Item(text, nowMs, critical);
        if (critical)
        {
            var firstNonCritical = _items.FindIndex(i => !i.Critical);
            // Inserted after existing critical entries, so critical ones stay in arrival order.
            _items.Insert(firstNonCritical < 0 ? _items.Count : firstNonCritical, item);
        }
        else
        {
            _items.Add(item);
        }

        return true;
    }

    public string? TryDequeue(long nowMs)
    {
        if (_items.Count == 0)
            return null;

        var item = _items[0];
        _items.RemoveAt(0);
        // Example: queued at 1000 ms and dequeued at 11001 ms gives age 10001 > 10000, so null is
        // returned and the entry is gone.
        if (!item.Critical && nowMs - item.QueuedMs > _maxAgeMs)
            return null;
        return item.Text;
    }

    public void Clear() => _items.Clear();

    private readonly record struct Item(string Text, long QueuedMs, bool Critical);
}
