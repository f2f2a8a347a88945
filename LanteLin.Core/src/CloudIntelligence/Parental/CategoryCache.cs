namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// Bounded TTL cache of destination → category ids, keyed by the normalized destination. When
/// full, the oldest entry is evicted. The clock is injected so expiry is testable. Thread-safe.
/// </summary>
public sealed class CategoryCache
{
    private readonly record struct Entry(IReadOnlyList<string> Categories, DateTimeOffset StoredUtc);

    private readonly int _capacity;
    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>Capacity below 1 becomes 1, and a zero or negative TTL becomes 12 hours.</summary>
    public CategoryCache(int capacity, TimeSpan ttl, Func<DateTimeOffset>? now = null)
    {
        _capacity = Math.Max(1, capacity);
        _ttl = ttl > TimeSpan.Zero ? ttl : TimeSpan.FromHours(12);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Returns fresh cached categories with their age, or false on a miss or expiry.</summary>
    public bool TryGet(string destination, out IReadOnlyList<string> categories, out TimeSpan age)
    {
        categories = Array.Empty<string>();
        age = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(destination)) return false;
        var key = destination.Trim().ToLowerInvariant();
        var now = _now();
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry)) return false;
            var entryAge = now - entry.StoredUtc;
            if (entryAge >= _ttl)
            {
                _entries.Remove(key);
                return false;
            }

            categories = entry.Categories;
            age = entryAge;
            return true;
        }
    }

    public void Put(string destination, IReadOnlyList<string> categories)
    {
        if (string.IsNullOrWhiteSpace(destination) || categories is null) return;
        var key = destination.Trim().ToLowerInvariant();
        lock (_gate)
        {
            if (!_entries.ContainsKey(key) && _entries.Count >= _capacity)
            {
                var oldest = _entries.MinBy(kv => kv.Value.StoredUtc).Key;
                _entries.Remove(oldest);
            }

            _entries[key] = new Entry(categories.ToList(), _now());
        }
    }
}
