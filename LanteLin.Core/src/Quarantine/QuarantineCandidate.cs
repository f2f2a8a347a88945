using LanteLin.Contracts;

namespace LanteLin.Core.Quarantine;

/// <summary>
/// A threat hit handed to the quarantine layer. Carries the original location
/// plus the threat metadata that is preserved with the vaulted item.
/// </summary>
/// <param name="OriginalPath">Absolute path of the file to quarantine.</param>
/// <param name="ThreatName">Stable threat name (e.g. "Win32.EICAR.Test").</param>
/// <param name="EngineName">Engine that produced the detection.</param>
/// <param name="Category">Coarse category.</param>
/// <param name="Severity">Assessed severity.</param>
/// <param name="DetectedAt">When the threat was detected (UTC).</param>
/// <param name="Sha256">
/// Optional known lowercase-hex SHA-256 of the content; a best-effort hint
/// (may be null).
/// </param>
public sealed record QuarantineCandidate(
    string OriginalPath,
    string ThreatName,
    string EngineName,
    ThreatCategory Category,
    ThreatSeverity Severity,
    DateTimeOffset DetectedAt,
    string? Sha256 = null);
