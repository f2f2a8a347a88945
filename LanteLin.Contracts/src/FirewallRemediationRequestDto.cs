namespace LanteLin.Contracts;

/// <summary>
/// Request contract for VG-149's explicit firewall-remediation actions. Both fields are plain
/// strings, not enums, for the same reason <see cref="GetFirewallRulesRequest"/> uses strings:
/// a UI that has not adopted a value must be able to omit it and have the service layer reject
/// it explicitly rather than silently assuming a value this product was never asked to permit.
/// </summary>
/// <param name="Action">
/// <c>"EnableProfile"</c>, <c>"SetDefaultInboundBlock"</c> or <c>"StartFirewallService"</c>
/// (trimmed, case-insensitive). Any other value is rejected — there is no generic
/// add/modify/toggle-rule request shape in VG-149.
/// </param>
/// <param name="Profile">
/// <c>"Domain"</c>, <c>"Private"</c>, or <c>"Public"</c>; any other value is passed on as no profile.
/// </param>
public sealed record FirewallRemediationRequestDto(string Action, string? Profile = null);
