namespace LanteLin.Core.Tamper;

/// <summary>
/// Result of a tamper-protection scan: current fingerprints, any changes
/// detected since the last baseline, the resulting baseline state, and the
/// rolled-up tamper posture. Contains no file contents.
/// </summary>
public sealed record TamperScanResult(
    IReadOnlyList<TamperAssetFingerprint> Assets,
    IReadOnlyList<TamperChange> Changes,
    TamperBaselineState BaselineState,
    TamperPosture Posture,
    DateTimeOffset ScannedAtUtc,
    string? Message);
