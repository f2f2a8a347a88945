namespace LanteLin.Contracts;

/// <summary>
/// Request contract for VG-149's explicit firewall-remediation actions. Both fields are plain
/// strings, not enums, for the same reason <see cref="GetFirewallRulesRequest"/> uses strings:
/// a UI that has not adopted a value must be able to omit it and have the service layer reject
/// it explicitly rather than silently assuming a value this product was never asked to permit.
/// </summary>
/// <param name="Action">
/// <c>"EnableFirewall"</c> or <c>"SetProfileInboundBlock"</c> (case-insensitive). Any other
/// value is rejected — there is no generic add/modify/toggle-rule request shape in VG-149.
/// </param>
/// <param name="Profile">
/// <c>"Domain"</c>, <c>"Private"</c>, or <c>"Public"</c>. Required and bounded to those three
/// values for <c>SetProfileInboundBlock</c> (an unexpected value is rejected); ignored for
/// <c>EnableFirewall</c> (VG-149's enable action always enables all three profiles).
/// </param>
public sealed record FirewallRemediationRequestDto(string Action, string? Profile = null);
