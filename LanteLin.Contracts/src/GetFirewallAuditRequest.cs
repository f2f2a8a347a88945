namespace LanteLin.Contracts;

/// <summary>
/// Request and response contracts for <see cref="ILanteLinService.GetFirewallAuditAsync"/>
/// (VG-150). A firewall audit trail discloses what this device's own firewall was changed to and
/// when — configuration history a local attacker would love — so it is behind the caller's auth
/// boundary exactly like the VG-25 scan-activity trail (see <see cref="LanteLinAuditLog"/>
/// for that trail's localhost exposure note).
/// </summary>
/// <param name="Max">Most recent records to return. 0 or negative uses the service default.</param>
public sealed record GetFirewallAuditRequest(int Max = 100);
