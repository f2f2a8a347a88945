using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>Breach lookup settings. Off by default; lookups stay off until enabled.</summary>
public sealed class BreachIntelligenceOptions
{
    public bool Enabled { get; set; }
    public TimeSpan LookupTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public int MaxBatch { get; init; } = 32;
}

/// <summary>Why a lookup did or did not produce evidence.</summary>
public enum BreachLookupStatus
{
    Found,
    NoMatches,
    NotConsented,
    Offline,
    Error,
}

/// <summary>A provider's answer for one correlation handle.</summary>
public sealed record BreachLookupResult(string CorrelationHandle, IReadOnlyList<BreachMatch> Matches);

/// <summary>One breach exposure as evidence: attributed to the correlation handle, never the email.</summary>
public sealed record BreachEvidence(
    string CorrelationHandle,
    string BreachName,
    DateTimeOffset? BreachDateUtc,
    IReadOnlyList<string> DataClasses,
    string ProviderName,
    DetectionConfidence Confidence,
    DateTimeOffset ObservedUtc);

/// <summary>The status of a lookup and the evidence it produced (empty unless Found).</summary>
public sealed record BreachLookupOutcome(BreachLookupStatus Status, IReadOnlyList<BreachEvidence> Evidence)
{
    public static BreachLookupOutcome Of(BreachLookupStatus status) => new(status, Array.Empty<BreachEvidence>());
}
