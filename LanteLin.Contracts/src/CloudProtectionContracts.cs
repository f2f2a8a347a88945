namespace LanteLin.Contracts;

/// <summary>
/// Represents the result of a cloud hash lookup. Only carries verdict-relevant metadata;
/// never includes raw file contents.
/// </summary>
public sealed record CloudReputationDto(
    string Sha256,
    string Verdict,
    string Confidence,
    string ProviderName,
    bool FromCache,
    double? CacheAgeSeconds,
    bool ProvidesEvidence);

/// <summary>
/// Public status of the cloud protection service.
/// </summary>
public sealed record CloudProtectionStatusDto(
    bool Enabled,
    bool ProviderConfigured,
    string ProviderName,
    string Capabilities,
    int CachedEntries,
    string Summary,
    string Disclaimer,
    string State,
    bool ConsentGranted);

/// <summary>
/// Request for current cloud protection status.
/// </summary>
public sealed record GetCloudProtectionStatusRequest;

/// <summary>
/// The status is wrapped in a response record so request and response pairs keep one shape across
/// contracts.
/// </summary>
public sealed record GetCloudProtectionStatusResponse(CloudProtectionStatusDto Status);

/// <summary>
/// Request to look up the reputation of a SHA-256 hash.
/// </summary>
public sealed record CheckHashReputationRequest(string Sha256);

/// <summary>
/// Reputation is nullable beside Accepted and Error, so a caller should check Accepted and Error
/// before reading Reputation.
/// </summary>
public sealed record CheckHashReputationResponse(bool Accepted, string? Error, CloudReputationDto? Reputation);
