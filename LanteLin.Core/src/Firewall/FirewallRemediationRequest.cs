namespace LanteLin.Core.Firewall;

/// <summary>
/// A firewall remediation request: an action and an optional target profile.
/// </summary>
public sealed record FirewallRemediationRequest(
    FirewallRemediationAction Action,
    FirewallProfile? Profile);
