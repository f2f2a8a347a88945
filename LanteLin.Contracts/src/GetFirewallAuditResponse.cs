namespace LanteLin.Contracts;

/// <summary>Redacted audit records, most recent first.</summary>
public sealed record GetFirewallAuditResponse(IReadOnlyList<FirewallAuditRecordDto> Records);
