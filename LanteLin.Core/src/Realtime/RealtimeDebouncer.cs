namespace LanteLin.Core.Realtime;

/// <summary>
/// Per-path debouncer that coalesces the burst of file events an installer
/// produces (create → rename → chmod → second rename → final) into a single
/// scan request per path. Holds the latest event for each path; the caller
/// drains settled entries via <see cref="CollectSettled"/> on its pump tick.
/// </summary>
public sealed class RealtimeDebouncer
{
    private readonly TimeSpan _window;
    private readonly object _gate = new();
    private readonly Dictionary<string, RealtimeEvent> _pending
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastSeen
        = new(StringComparer.OrdinalIgnoreCase);

    public RealtimeDebouncer(TimeSpan window) => _window = window;

    public void Notify(RealtimeEvent ev)
    {
        lock (_gate)
        {
            // Always overwrite with the latest event for the path — the most
            // recent SizeBytes / Kind wins, matching what an installer
            // ultimately produced.
            _pending[ev.Path] = ev;
            // Refreshing the timestamp on each event restarts the window, so a path that keeps
            // changing is held until it goes quiet.
            _lastSeen[ev.Path] = ev.ObservedUtc;
        }
    }

    /// <summary>
    /// Drains pending entries whose last notification is older than the
    /// debounce window relative to <paramref name="now"/>. Each drained
    /// entry is removed from the buffer and returned exactly once.
    /// </summary>
    public IReadOnlyList<RealtimeEvent> CollectSettled(DateTimeOffset now)
    {
        var ready = new List<RealtimeEvent>();
        lock (_gate)
        {
            // Snapshot keys so we can mutate _pending inside the loop.
            var keys = new List<string>();
            foreach (var kv in _lastSeen)
            {
                // An entry settles once now is at least _window past its last notification; with a
                // 500 ms window, an event seen at t=0 and again at t=400 ms is released at t=900
                // ms or later.
                if (now - kv.Value >= _window)
                {
                    keys.Add(kv.Key);
                }
            }
            foreach (var k in keys)
            {
                // Both dictionaries are written together under the lock, so a settled key is
                // normally present in _pending too; the last-seen entry is dropped either way.
                if (_pending.Remove(k, out var ev))
                {
                    ready.Add(ev);
                }
                _lastSeen.Remove(k);
            }
        }
        // The list is built inside the lock and returned after it, so callers can scan without
        // holding the gate.
        return ready;
    }

    public int PendingCount
    {
        get { lock (_gate) return _pending.Count; }
    }
}
