using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>
/// Normalized, deduplicated evidence store with a time-to-live and suppression. Evidence from one or more
/// <see cref="IEvidenceSource"/>s is keyed by its evidence id (last write wins), items older than the TTL are
/// aged out, and suppression rules can drop items by subject/process path (an admin/whitelist lever).
/// </summary>
public sealed class EvidenceEngine
{
    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Ids are compared ordinally, so ids differing only in case are distinct items.
    /// </summary>
    private readonly Dictionary<string, EvidenceItem> _items = new(StringComparer.Ordinal);
    private readonly List<Func<EvidenceItem, bool>> _suppressors = new();
    /// <summary>
    /// This counter only grows, totalling every item dropped since construction, including the same
    /// id dropped again on later ingests.
    /// </summary>
    private int _suppressed;

    public EvidenceEngine(TimeSpan ttl, Func<DateTimeOffset>? now = null)
    {
        _ttl = ttl;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public int SuppressedCount => _suppressed;

    public void Suppress(Func<EvidenceItem, bool> predicate) => _suppressors.Add(predicate);

    // a throwing suppressor must never stall ingest; treat as non-match
    private static bool SafeMatch(Func<EvidenceItem, bool> predicate, EvidenceItem item)
    {
        // Any exception from a suppressor counts as a non-match, so the item is kept rather than
        // dropped.
        try { return predicate(item); } catch { return false; }
    }

    /// <summary>Add/refresh evidence (by id), then ageing-out expired items.</summary>
    public void Ingest(IEnumerable<EvidenceItem> items)
    {
        foreach (var item in items)
        {
            // Suppression is checked at ingest only; a suppressor added later leaves already
            // stored items in place.
            if (_suppressors.Any(s => SafeMatch(s, item))) { _suppressed++; continue; }
            // Same id replaces the stored item, even if the new one is older.
            _items[item.EvidenceId] = item;
        }
        Expire();
    }

    /// <summary>Live (non-expired) evidence, in no guaranteed order.</summary>
    public IReadOnlyList<EvidenceItem> Current()
    {
        Expire();
        return _items.Values.ToList();
    }

    /// <summary>Live evidence grouped by <see cref="EvidenceItem.Subject"/> (the rule input).</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<EvidenceItem>> BySubject()
    {
        Expire();
        return _items.Values.GroupBy(i => i.Subject, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<EvidenceItem>)g.ToList(), StringComparer.Ordinal);
    }

    private void Expire()
    {
        // An item stamped exactly at the cutoff survives; only strictly older items are removed.
        var cutoff = _now() - _ttl;
        // Keys are collected into a list first because removing while enumerating the dictionary
        // would throw.
        foreach (var key in _items.Where(kv => kv.Value.TimestampUtc < cutoff).Select(kv => kv.Key).ToList())
            _items.Remove(key);
    }
}
