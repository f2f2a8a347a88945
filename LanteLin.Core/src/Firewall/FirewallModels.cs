namespace LanteLin.Core.Firewall;

/// <summary>Snapshot of firewall state across all firewall profiles.</summary>
public sealed record FirewallSnapshot(
    FirewallProviderStatus Status,
    IReadOnlyList<FirewallProfileState> Profiles,
    FirewallRuleSummary GlobalRules,
    IReadOnlyList<FirewallProfileRuleSummary> ProfileRules,
    bool RuleSummaryAvailable,
    string? Message);

/// <summary>One health observation.</summary>
public sealed record FirewallFinding(
    string Code,
    string Message,
    bool IsConcern);

/// <summary>Overall firewall health assessment.</summary>
public sealed record FirewallHealth(
    FirewallHealthStatus Status,
    IReadOnlyList<FirewallFinding> Findings);

/// <summary>Complete firewall status report.</summary>
public sealed record FirewallStatus(
    FirewallProviderStatus ProviderStatus,
    IReadOnlyList<FirewallProfileState> Profiles,
    FirewallRuleSummary GlobalRules,
    IReadOnlyList<FirewallProfileRuleSummary> ProfileRules,
    bool RuleSummaryAvailable,
    FirewallHealth Health,
    FirewallServiceState ServiceState,
    IReadOnlyList<FirewallRecommendation> Recommendations,
    DateTimeOffset ScannedAtUtc,
    string? Message);
