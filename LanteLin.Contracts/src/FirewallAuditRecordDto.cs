namespace LanteLin.Contracts;

/// <summary>
/// VG-150 — one persisted entry in the firewall-remediation audit trail. Deliberately carries
/// only the action taken and its outcome, never any part of an attempted change payload — that
/// invariant is enforced where records are written (see
/// <c>WindowsFirewallRemediator.RedactDetails</c>), not merely here.
/// </summary>
/// <param name="TimestampUtc">UTC time the action was recorded.</param>
/// <param name="Kind">One of <see cref="FirewallAuditKind"/>'s constants.</param>
/// <param name="Description">Redacted, no-localhost-leak description (see <see cref="FirewallChangeResultDto.Details"/> for the same redaction rules).</param>
/// <param name="IsConcern">True for a failed attempt or out-of-band change worth surfacing in the UI.</param>
public sealed record FirewallAuditRecordDto(
    DateTimeOffset TimestampUtc,
    string Kind,
    string Description,
    bool IsConcern);
