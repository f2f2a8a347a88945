using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// An <see cref="IEvidenceSource"/> holding recent destination classifications. Parental Control
/// feeds it on each destination check; the category rule turns it into advisory findings.
/// TTL-bounded, clock-injected, thread-safe.
/// </summary>
public sealed class CategoryEvidenceSource : IEvidenceSource
{
    private readonly record struct Stored(CategoryEvidence Evidence, DateTimeOffset StoredUtc);

    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, Stored> _store = new(StringComparer.Ordinal);

    public CategoryEvidenceSource(TimeSpan ttl, Func<DateTimeOffset>? now = null)
    {
        // A zero or negative TTL becomes 12 hours.
        _ttl = ttl > TimeSpan.Zero ? ttl : TimeSpan.FromHours(12);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public string Name => "Category";

    /// <summary>Always available: an empty store is "no recent classification", not a gap.</summary>
    public bool IsAvailable => true;

    public void Submit(IEnumerable<CategoryEvidence> evidence)
    {
        if (evidence is null) return;
        lock (_gate)
        {
            foreach (var e in evidence)
            {
                if (e is null || string.IsNullOrWhiteSpace(e.Destination) || string.IsNullOrWhiteSpace(e.CategoryId)) continue;
                // One entry per destination and category; a repeat restarts its TTL.
                _store[e.Destination + "|" + e.CategoryId] = new Stored(e, _now());
            }
            Expire();
        }
    }

    public IReadOnlyList<EvidenceItem> Collect()
    {
        lock (_gate)
        {
            Expire();
            return _store.Values.Select(s => Map(s.Evidence)).ToList();
        }
    }

    /// <summary>The rule matches on Source "Category"; the category id goes in the Kind and attributes.</summary>
    private static EvidenceItem Map(CategoryEvidence e) => new(
        EvidenceId: $"Category:{e.Destination}:{e.CategoryId}",
        Source: "Category",
        Kind: $"Category.{e.CategoryId}",
        Subject: $"destination:{e.Destination}",
        TimestampUtc: e.ObservedUtc,
        Confidence: e.Confidence,
        Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["category"] = e.CategoryId,
            ["provider"] = e.ProviderName,
            ["fromCache"] = e.CacheAge is null ? "false" : "true"
        });

    private void Expire()
    {
        var cutoff = _now() - _ttl;
        foreach (var key in _store.Where(kv => kv.Value.StoredUtc < cutoff).Select(kv => kv.Key).ToList())
            _store.Remove(key);
    }
}
