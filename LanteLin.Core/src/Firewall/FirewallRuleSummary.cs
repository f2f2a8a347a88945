namespace LanteLin.Core.Firewall;

/// <summary>Counts of enabled rules by direction and action (plan §13.4).</summary>
public sealed record FirewallRuleSummary(int Total, int Enabled, int Inbound, int Outbound, int Allow, int Block)
{
    /// <summary>An all-zero summary.</summary>
    public static readonly FirewallRuleSummary Empty = new(0, 0, 0, 0, 0, 0);
}

/// <summary>The rule counts owned by one firewall profile.</summary>
public sealed record FirewallProfileRuleSummary(
    FirewallProfile Profile,
    FirewallRuleSummary Summary,
    bool Available);
