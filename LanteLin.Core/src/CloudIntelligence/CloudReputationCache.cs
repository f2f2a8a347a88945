namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// Bounded TTL cache of per-hash cloud reputation. Keyed by the lower-cased hash alone — only SHA-256 verdicts
/// are stored, never paths, owners, or hostnames. <c>Unknown</c> verdicts are never cached, so a no-evidence
/// result is never pinned. When full, the oldest entry is evicted.
///
/// The clock is injected so TTL expiry and eviction are deterministically testable. Thread-safe.
/// </summary>
public sealed class CloudReputationCache
{
    private readonly record struct Entry(CloudReputation Reputation, DateTimeOffset StoredUtc);

    private readonly int _capacity;
    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Capacity below 1 becomes 1, and a zero or negative TTL becomes 6 hours.
    /// </summary>
    public CloudReputationCache(int capacity, TimeSpan ttl, Func<DateTimeOffset>? now = null)
    {
        _capacity = Math.Max(1, capacity);
        _ttl = ttl > TimeSpan.Zero ? ttl : TimeSpan.FromHours(6);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Returns a fresh (non-expired) cached verdict with its age, or false on miss/expiry.</summary>
    public bool TryGet(string sha256, out CloudReputation reputation)
    {
        var now = _now();
        // The out value is always set, to Unknown, so callers on a miss never see a stale verdict.
        reputation = CloudReputation.UnknownFor(sha256, now);
        if (!CloudEgress.IsValidSha256(sha256)) return false;
        var key = sha256.ToLowerInvariant();
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry)) return false;
            var age = now - entry.StoredUtc;
            // An entry whose age equals the TTL already counts as expired; e.g. a 6-hour TTL
            // misses at exactly 6:00:00.
            if (age >= _ttl)
            {
                _entries.Remove(key); // expired
                return false;
            }

            reputation = entry.Reputation with { CacheAge = age };
            return true;
        }
    }

    /// <summary>Stores a verdict with a valid hash. Unknown verdicts are dropped.</summary>
    public void Put(CloudReputation reputation)
    {
        if (reputation is null || reputation.Verdict == CloudReputationVerdict.Unknown) return;
        if (!CloudEgress.IsValidSha256(reputation.Sha256)) return;
        var key = reputation.Sha256.ToLowerInvariant();
        lock (_gate)
        {
            // Overwriting an existing key never evicts, since the count does not grow.
            if (!_entries.ContainsKey(key) && _entries.Count >= _capacity)
                EvictOldestLocked();
            // The stored copy has no age; age is computed on read, and the write time resets TTL
            // for re-stored hashes.
            _entries[key] = new Entry(reputation with { CacheAge = null }, _now());
        }
    }

    /// <summary>
    /// Linear scan under the lock; ties keep the first entry found in dictionary order.
    /// </summary>
    private void EvictOldestLocked()
    {
        string? oldestKey = null;
        var oldest = DateTimeOffset.MaxValue;
        foreach (var kv in _entries)
        {
            if (kv.Value.StoredUtc < oldest)
            {
                oldest = kv.Value.StoredUtc;
                oldestKey = kv.Key;
            }
        }

        if (oldestKey is not null) _entries.Remove(oldestKey);
    }
}
