/*
 * Defines the request and result records for cloud hash reputation, and the options that control
 * lookups. A request checks its own inputs when it is built, so an instance always holds a valid
 * SHA-256, and a CVE id only if that id is valid. The hash is stored in lower case and the CVE id
 * in upper case, so both have one canonical form.
 */
using LanteLin.Contracts;
namespace LanteLin.Core.CloudIntelligence;
public sealed record CloudReputationRequest
{
    public string Sha256 { get; }
    public string? ProductVersionId { get; }
    public string? CveId { get; }

    public CloudReputationRequest(string sha256, string? productVersionId = null, string? cveId = null)
    {
        if (!CloudEgress.IsValidSha256(sha256))
            throw new ArgumentException("A reputation request must carry a valid SHA-256 (64 hex chars) and nothing else.", nameof(sha256));
        if (cveId is not null && !CloudEgress.IsValidCveId(cveId))
            throw new ArgumentException("CveId, when present, must be a CVE identifier (e.g. CVE-2026-1234).", nameof(cveId));
        // The lower-case form matters: the service matches provider answers against this value
        // with ordinal comparison after lower-casing their hashes.
        Sha256 = sha256.ToLowerInvariant();
        // The product version id is cleaned rather than rejected; blank input becomes null.
        ProductVersionId = CloudEgress.NormalizeOpaqueId(productVersionId);
        CveId = cveId?.ToUpperInvariant();
    }
}
public sealed partial record CloudReputation(
    string Sha256,
    CloudReputationVerdict Verdict,
    DetectionConfidence Confidence,
    string ProviderName,
    DateTimeOffset ObservedUtc,
    TimeSpan? CacheAge)
{
    /// <summary>
    /// Any verdict other than Unknown counts as evidence, whatever its confidence.
    /// </summary>
    public bool ProvidesEvidence => Verdict != CloudReputationVerdict.Unknown;
    /// <summary>
    /// The placeholder result carries Low confidence, provider "(none)" and no cache age. A null
    /// hash becomes an empty string.
    /// </summary>
    public static CloudReputation UnknownFor(string sha256, DateTimeOffset observedUtc) =>
        new(sha256 ?? string.Empty, CloudReputationVerdict.Unknown, DetectionConfidence.Low, "(none)", observedUtc, null);
}
public sealed record CloudReputationOptions
{
    /// <summary>
    /// Only Enabled is settable after construction, and the service reads it on every lookup, so
    /// switching it takes effect on the next call.
    /// </summary>
    public bool Enabled { get; set; }
    public TimeSpan LookupTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan CacheTtl { get; init; } = TimeSpan.FromHours(6);
    public int CacheCapacity { get; init; } = 4096;
    public int MaxBatch { get; init; } = 64;
}
