using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// Enrichment bridge — an <see cref="IEvidenceSource"/> holding recent cloud-reputation verdicts. Verdicts fed via
/// <see cref="Submit"/> become additional evidence items for the local engine. They are corroborating only and
/// never a standalone verdict.
///
/// Only verdicts that provide evidence and carry a valid hash are kept. Bounded by a TTL, clock-injected
/// (testable expiry), thread-safe.
/// </summary>
public sealed class CloudReputationEvidenceSource : IEvidenceSource
{
    private readonly record struct Stored(CloudReputation Reputation, DateTimeOffset StoredUtc);

    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, Stored> _store = new(StringComparer.Ordinal);

    public CloudReputationEvidenceSource(TimeSpan ttl, Func<DateTimeOffset>? now = null)
    {
        // A zero or negative TTL becomes 10 minutes.
        _ttl = ttl > TimeSpan.Zero ? ttl : TimeSpan.FromMinutes(10);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public string Name => "CloudReputation";

    /// <summary>
    /// Always available: the source is its internal state, not a device — an empty store is simply
    /// "no recent evidence", never a capability gap.
    /// </summary>
    public bool IsAvailable => true;

    /// <summary>Stores cloud verdicts; a verdict that provides no evidence or has an invalid hash is skipped.</summary>
    public void Submit(IEnumerable<CloudReputation> reputations)
    {
        if (reputations is null) return;
        lock (_gate)
        {
            foreach (var rep in reputations)
            {
                if (rep is null || !rep.ProvidesEvidence || !CloudEgress.IsValidSha256(rep.Sha256)) continue;
                // A later verdict for the same hash replaces the earlier one and restarts its TTL.
                _store[rep.Sha256.ToLowerInvariant()] = new Stored(rep, _now());
            }

            // Pruning on submit keeps the store bounded by TTL even when Collect is never called.
            Expire();
        }
    }

    public IReadOnlyList<EvidenceItem> Collect()
    {
        lock (_gate)
        {
            Expire();
            return _store.Values.Select(s => Map(s.Reputation)).ToList();
        }
    }

    /// <summary>
    /// The rule matches on Source and on Kind "Reputation.{Verdict}", so changing these strings
    /// changes which findings fire.
    /// </summary>
    private static EvidenceItem Map(CloudReputation rep)
    {
        return new EvidenceItem(
            EvidenceId: $"CloudReputation:{rep.Verdict}:{rep.Sha256}",
            Source: "CloudReputation",
            Kind: $"Reputation.{rep.Verdict}",
            Subject: $"sha256:{rep.Sha256}",
            TimestampUtc: rep.ObservedUtc,
            Confidence: rep.Confidence,
            Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["verdict"] = rep.Verdict.ToString(),
                ["provider"] = rep.ProviderName,
                ["fromCache"] = rep.FromCache ? "true" : "false"
            });
    }

    private void Expire()
    {
        // Unlike the cache, an entry exactly at the cutoff survives here; only strictly older
        // entries are removed.
        var cutoff = _now() - _ttl;
        foreach (var key in _store.Where(kv => kv.Value.StoredUtc < cutoff).Select(kv => kv.Key).ToList())
            _store.Remove(key);
    }
}
