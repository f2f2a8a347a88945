namespace LanteLin.Core.Firewall;

/// <summary>The policy for one firewall profile (plan §13.2, Domain / Private / Public).</summary>
public sealed record FirewallProfileState(
    FirewallProfile Profile,
    bool Enabled,
    FirewallAction DefaultInbound,
    FirewallAction DefaultOutbound,
    bool BlockAllInbound);
