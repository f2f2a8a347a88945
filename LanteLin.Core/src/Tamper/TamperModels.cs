namespace LanteLin.Core.Tamper;

/// <summary>
/// One verified artifact in the tamper baseline.
/// </summary>
public sealed record TamperAsset(string Id, string Path, TamperAssetCategory Category);

/// <summary>
/// One verified artifact: its identity, existence, and recorded fingerprint.
/// </summary>
public sealed record TamperAssetFingerprint(
    string Id,
    string Path,
    TamperAssetCategory Category,
    bool Exists,
    string? Sha256,
    long Size,
    DateTimeOffset? ModifiedUtc);

/// <summary>
/// One finding of the security-posture check, flagged when it is a concern.
/// </summary>
public sealed record TamperPostureFinding(string Id, string Message, bool IsConcern);

/// <summary>
/// Loaded baseline fingerprints, with the status of the load.
/// </summary>
public sealed record TamperBaselineLoad(
    IReadOnlyList<TamperAssetFingerprint> Entries,
    TamperBaselineLoadStatus Status);

/// <summary>
/// One change between a verified artifact's recorded fingerprint and its current state.
/// </summary>
public sealed record TamperChange(
    TamperChangeType Type,
    string AssetId,
    string Path,
    TamperAssetCategory Category,
    string? PreviousSha256,
    string? CurrentSha256);

/// <summary>The security-posture classification and its findings.</summary>
public sealed record TamperPosture(
    TamperPostureStatus Status,
    IReadOnlyList<TamperPostureFinding> Findings);
