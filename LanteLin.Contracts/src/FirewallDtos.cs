/*
 * Immutable records describing firewall state and rules; the get and refresh requests carry no
 * data, and each response wraps the same status record.
 */
namespace LanteLin.Contracts;

/// <summary>
/// LastScanUtc is nullable, so a status can exist without any recorded scan time.
/// </summary>
public sealed record FirewallStatusDto(
    string ProviderStatus,
    IReadOnlyList<FirewallProfileStateDto> Profiles,
    FirewallRuleSummaryDto GlobalRules,
    IReadOnlyList<FirewallProfileRuleSummaryDto> ProfileRules,
    bool RuleSummaryAvailable,
    string HealthStatus,
    IReadOnlyList<FirewallFindingDto> Findings,
    string ServiceState,
    IReadOnlyList<FirewallRecommendationDto> Recommendations,
    DateTimeOffset? LastScanUtc,
    string Message);

public sealed record GetFirewallStatusRequest;

public sealed record GetFirewallStatusResponse(FirewallStatusDto Status);

public sealed record RefreshFirewallStatusRequest;

public sealed record RefreshFirewallStatusResponse(FirewallStatusDto Status);

/// <summary>
/// Ports and profiles are kept as strings rather than parsed values.
/// </summary>
public sealed record FirewallRuleDto(
    string Name,
    string Direction,
    string Action,
    bool Enabled,
    IReadOnlyList<string> Profiles,
    string Protocol,
    string LocalPorts,
    string RemotePorts,
    string ApplicationName,
    string Grouping);
