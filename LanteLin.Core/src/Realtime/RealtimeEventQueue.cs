namespace LanteLin.Core.Realtime;

/// <summary>
/// Bounded queue for realtime events. Every write enforces count + byte caps
/// before publishing — an installer dropping thousands of files cannot
/// expand memory or starve the consumer. Backpressure is mandatory: when a
/// write exceeds the cap, the caller observes <see cref="EnqueueResult.QueueFull"/>
/// or <see cref="EnqueueResult.ByteCapExceeded"/> and the offending event
/// is discarded. The producer (a FileSystemWatcher thread) is never blocked
/// by consumer-side scan latency.
/// </summary>
public sealed class RealtimeEventQueue
{
    private readonly int _maxItems;
    private readonly long _maxBytes;
    private long _bytes;
    private readonly object _gate = new();
    private readonly Queue<RealtimeEvent> _queue = new();

    public RealtimeEventQueue(int maxItems, long maxBytes)
    {
        // Zero or negative caps are rejected because they would make every enqueue fail.
        if (maxItems <= 0) throw new ArgumentOutOfRangeException(nameof(maxItems));
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        _maxItems = maxItems;
        _maxBytes = maxBytes;
    }

    public int Count { get { lock (_gate) return _queue.Count; } }
    public long QueuedBytes { get { lock (_gate) return _bytes; } }

    public EnqueueResult TryEnqueue(RealtimeEvent ev)
    {
        ArgumentNullException.ThrowIfNull(ev);
        lock (_gate)
        {
            // The item cap is checked first, so a full queue reports QueueFull even when the byte
            // budget would also be exceeded.
            if (_queue.Count >= _maxItems)
            {
                return EnqueueResult.QueueFull;
            }

            // Zero or negative sizes (unknown) are charged nothing, so they are limited only by
            // the item cap.
            long charge = ev.SizeBytes > 0 ? ev.SizeBytes : 0;
            // A single event larger than _maxBytes can never be enqueued, even into an empty
            // queue.
            if (_bytes + charge > _maxBytes)
            {
                return EnqueueResult.ByteCapExceeded;
            }

            _queue.Enqueue(ev);
            _bytes += charge;
            return EnqueueResult.Enqueued;
        }
    }

    public bool TryDequeue(out RealtimeEvent? ev)
    {
        lock (_gate)
        {
            if (_queue.Count == 0)
            {
                ev = null;
                return false;
            }

            ev = _queue.Dequeue();
            // The same clamped charge is refunded on dequeue, keeping _bytes equal to the sum of
            // queued charges.
            _bytes -= ev.SizeBytes > 0 ? ev.SizeBytes : 0;
            // Defensive floor so the counter never goes below zero.
            if (_bytes < 0) _bytes = 0;
            return true;
        }
    }
}
