namespace LanteLin.Contracts;

/// <summary>
/// Request and response contracts for <see cref="ILanteLinService.GetFirewallRulesAsync"/>
/// (VG-148). Filters are plain strings (not required enums) so a UI that has not yet adopted
/// a filter value can still omit it; the service layer ignores unknown values rather than
/// rejecting them, and "Any" (the default) means "do not filter on this axis". Paging is
/// bounded server-side — this never returns an unbounded list.
/// </summary>
/// <param name="Direction">"Inbound", "Outbound", or "Any" (default).</param>
/// <param name="Action">"Allow", "Block", or "Any" (default).</param>
/// <param name="Profile">"Domain", "Private", "Public", or "Any" (default).</param>
/// <param name="EnabledOnly">When true, excludes disabled rules.</param>
/// <param name="NameContains">On-device substring match against the redacted rule name only.</param>
/// <param name="Offset">Zero-based page offset. Negative values are clamped to zero.</param>
/// <param name="Limit">
/// Maximum rules per page. Clamped to [1, <see cref="LanteLinServiceOptions.FirewallRuleSnapshotMaxRules"/>]
/// so a caller cannot request an unbounded page.
/// </param>
/// <param name="Refresh">
/// When true, re-runs the (bounded, read-only) Windows Firewall rule scan before answering.
/// Defaults to false so a UI that paginates or filters an already-fetched result set does not
/// pay for a full rescan on every clickthrough. LanteLin keeps no background polling of
/// these rules, so without an explicit refresh this reflects rules as of the last scan.
/// </param>
public sealed record GetFirewallRulesRequest(
    string Direction = "Any",
    string Action = "Any",
    string Profile = "Any",
    bool EnabledOnly = false,
    string? NameContains = null,
    int Offset = 0,
    int Limit = 200,
    bool Refresh = false);

/// <summary>Bounded response carrier for <see cref="GetFirewallRulesRequest"/>.</summary>
public sealed record GetFirewallRulesResponse(FirewallRuleSetDto RuleSet);
