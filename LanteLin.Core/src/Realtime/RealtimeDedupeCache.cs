namespace LanteLin.Core.Realtime;

/// <summary>
/// Bounded TTL dedupe cache for realtime events. The polling fallback and
/// the watcher both talk about the same path; without dedupe the user sees
/// every detection repeated twice. The cache is keyed on full path; an
/// entry expires after the configured TTL since that's the window in which
/// the same path is realistically rescanned by both reporters.
/// </summary>
public sealed class RealtimeDedupeCache
{
    private readonly TimeSpan _ttl;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _seen
        = new(StringComparer.OrdinalIgnoreCase);

    public RealtimeDedupeCache(TimeSpan ttl) => _ttl = ttl;

    /// <summary>
    /// Marks the path as seen at <paramref name="now"/> and returns true if
    /// it is the first observation in the TTL window. Returns false (skip
    /// the event) if the path has been recently observed by another
    /// reporter (e.g. polling fallback vs watcher).
    /// </summary>
    public bool TryMarkSeen(string path, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Eviction runs on every call under the same lock, so expired paths are cleared
            // without a background timer.
            EvictExpired(now);
            // A prior mark exactly _ttl old counts as expired, matching the eviction test in
            // EvictExpired.
            if (_seen.TryGetValue(path, out var prior) && (now - prior) < _ttl)
            {
                return false;
            }
            // Only a first observation refreshes the timestamp; repeats inside the window do not
            // extend it, so a path is reported again at most once per TTL.
            _seen[path] = now;
            return true;
        }
    }

    // Current number of tracked paths, for UI/telemetry/diagnostics.
    public int Count
    {
        get { lock (_gate) return _seen.Count; }
    }

    private void EvictExpired(DateTimeOffset now)
    {
        // The dictionary is small (bounded by recent event count × TTL); a
        // linear eviction pass on each call keeps memory bounded without a
        // separate timer.
        if (_seen.Count == 0) return;
        List<string>? expired = null;
        foreach (var kv in _seen)
        {
            // Entries are collected first and removed afterwards because a Dictionary cannot be
            // modified while it is being enumerated.
            if ((now - kv.Value) >= _ttl)
            {
                (expired ??= new List<string>()).Add(kv.Key);
            }
        }
        if (expired is null) return;
        foreach (var k in expired)
        {
            _seen.Remove(k);
        }
    }
}
