namespace LanteLin.Core.Firewall;

/// <summary>An operator-approved firewall change.</summary>
public enum FirewallRemediationAction
{
    EnableProfile,
    SetDefaultInboundBlock,
    StartFirewallService,
}

/// <summary>How a remediation ended; access denial is kept apart from other failures.</summary>
public enum FirewallRemediationOutcome
{
    Applied,
    AccessDenied,
    Failed,
}

/// <summary>The result of one remediation request.</summary>
public sealed record FirewallRemediationResult(
    FirewallRemediationAction Action,
    FirewallProfile? Profile,
    FirewallRemediationOutcome Outcome,
    string Message);
