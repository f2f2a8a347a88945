using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// An <see cref="IEvidenceSource"/> over breach exposures. Held in TTL-bounded memory and phrased
/// symbolically—never a raw account identifier. The background lookup path
/// (<see cref="BreachDetector"/>) feeds it; until then <see cref="Collect"/> is empty.
/// </summary>
public sealed class BreachEvidenceSource : IEvidenceSource
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Stored> _store = new(StringComparer.Ordinal); // fingerprint → stored (dedup)
    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;

    public BreachEvidenceSource(TimeSpan ttl, Func<DateTimeOffset>? now = null)
    {
        // A zero or negative TTL falls back to twelve hours so entries are never expired
        // immediately on every call.
        _ttl = ttl > TimeSpan.Zero ? ttl : TimeSpan.FromHours(12);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public string Name => "DarkWeb";
    public bool IsAvailable => true;

    /// <summary>
    /// Adds <paramref name="evidence"/> to the held breach context, keyed by correlation handle and
    /// breach name (a repeat replaces the earlier entry), then drops entries older than the TTL.
    /// </summary>
    public void Submit(IEnumerable<BreachEvidence> evidence)
    {
        if (evidence is null)
        {
            return;
        }

        lock (_gate)
        {
            foreach (var e in evidence)
            {
                if (e is null || string.IsNullOrWhiteSpace(e.CorrelationHandle) || string.IsNullOrWhiteSpace(e.BreachName))
                {
                    continue;
                }

                // Keyed on handle plus breach name, so resubmitting the same breach for an account
                // replaces it and refreshes its stored time rather than duplicating it.
                _store[e.CorrelationHandle + "|" + e.BreachName] = new Stored(e, _now());
            }

            // Expiry runs under the same lock as insertion, so Submit and Collect never see the
            // dictionary mid-change.
            Expire();
        }
    }

    public IReadOnlyList<EvidenceItem> Collect()
    {
        lock (_gate)
        {
            Expire();
            // Materialised with ToList inside the lock so the caller gets a snapshot that later
            // submissions cannot alter.
            return _store.Values.Select(s => Map(s.Evidence)).ToList();
        }
    }

    private static EvidenceItem Map(BreachEvidence e)
    {
        // PII minimisation: the ONLY per-account handle is the opaque correlation handle (never the
        // raw email) — label it "account:<h>". Breach name + date go as attributes.
        var attrs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["breach"] = e.BreachName,
            ["breachDate"] = e.BreachDateUtc?.ToString("yyyy-MM-dd") ?? "unknown",
            ["dataClasses"] = string.Join(",", e.DataClasses),
            ["provider"] = e.ProviderName,
        };
        // The key mirrors the store key (handle and breach name), so one account/breach pair maps
        // to one evidence item.
        return new EvidenceItem(
            EvidenceId: $"DarkWeb:{e.CorrelationHandle}:{e.BreachName}",
            Source: "DarkWeb",
            Kind: "Breach.Exposure",
            Subject: $"account:{e.CorrelationHandle}", // symbolic; never the raw email
            TimestampUtc: e.ObservedUtc,
            Confidence: e.Confidence,
            Attributes: attrs);
    }

    private void Expire()
    {
        var cutoff = _now() - _ttl;
        // The stale keys are copied to a list first because removing entries while enumerating the
        // dictionary would throw.
        foreach (var stale in _store.Where(kv => kv.Value.StoredUtc < cutoff).Select(kv => kv.Key).ToList())
        {
            _store.Remove(stale);
        }
    }

    private readonly record struct Stored(BreachEvidence Evidence, DateTimeOffset StoredUtc);
}
