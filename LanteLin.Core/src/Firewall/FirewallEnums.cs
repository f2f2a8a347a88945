namespace LanteLin.Core.Firewall;

/// <summary>The three Windows Firewall profiles.</summary>
public enum FirewallProfile
{
    Domain,
    Private,
    Public,
}

/// <summary>A default or rule action.</summary>
public enum FirewallAction
{
    Allow,
    Block,
    Unknown,
}

/// <summary>Whether the firewall could be read. The rule provider names a full read <c>Ok</c>.</summary>
public enum FirewallProviderStatus
{
    Available,
    Partial,
    Unavailable,
    Ok = Available,
}

/// <summary>State of the Windows Firewall service (mpssvc).</summary>
public enum FirewallServiceState
{
    Unknown,
    Running,
    Stopped,
}

/// <summary>Overall firewall health.</summary>
public enum FirewallHealthStatus
{
    Unknown,
    Healthy,
    Degraded,
}

/// <summary>Severity of a recommendation; ordered, recommendations sort by its value.</summary>
public enum FirewallRecommendationSeverity
{
    Low,
    Medium,
    High,
    Critical,
}

/// <summary>Direction of one firewall rule.</summary>
public enum FirewallRuleDirection
{
    Inbound,
    Outbound,
    Unknown,
}

/// <summary>What kind of posture change a history entry records.</summary>
public enum FirewallAuditEventKind
{
    Initial,
    ProviderStatusChanged,
    ServiceStateChanged,
    HealthChanged,
    ProfileEnabledChanged,
    DefaultInboundChanged,
    DefaultOutboundChanged,
    Remediation,
}
