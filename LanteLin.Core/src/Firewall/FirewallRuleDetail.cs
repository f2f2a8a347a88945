namespace LanteLin.Core.Firewall;

/// <summary>One firewall rule as read from the platform.</summary>
public sealed record FirewallRuleDetail(
    string Name,
    FirewallRuleDirection Direction,
    FirewallAction Action,
    bool Enabled,
    IReadOnlyList<FirewallProfile> Profiles,
    string Protocol,
    string LocalPorts,
    string RemotePorts,
    string ApplicationName,
    string Grouping);

/// <summary>All rules read in one pass; <see cref="Unreadable"/> counts rules that could not be read.</summary>
public sealed record FirewallRuleExtract(
    FirewallProviderStatus Status,
    IReadOnlyList<FirewallRuleDetail> Rules,
    int Unreadable,
    bool Truncated,
    string? Message = null)
{
    /// <summary>An empty extract for a firewall that could not be read.</summary>
    public static FirewallRuleExtract Unavailable(string message) =>
        new(FirewallProviderStatus.Unavailable, Array.Empty<FirewallRuleDetail>(), 0, false, message);
}
