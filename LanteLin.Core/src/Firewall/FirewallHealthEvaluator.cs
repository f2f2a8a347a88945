namespace LanteLin.Core.Firewall;

/// <summary>
/// Derives <see cref="FirewallHealth"/> from the profile states (plan §13.6). Pure and side-effect
/// free so it is deterministic and testable.
/// </summary>
public static class FirewallHealthEvaluator
{
    /// <summary>
    /// Healthy when every profile is on and does not allow inbound connections by default.
    /// A disabled profile and an allow-inbound default on a profile are each reported as a concern.
    /// </summary>
    public static FirewallHealth Evaluate(FirewallProviderStatus providerStatus, IReadOnlyList<FirewallProfileState> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        // An unavailable provider or an empty profile list yields Unknown with a single finding
        // that is not a concern, so an unreadable firewall never shows as Degraded.
        if (providerStatus == FirewallProviderStatus.Unavailable || profiles.Count == 0)
        {
            return new FirewallHealth(
                FirewallHealthStatus.Unknown,
                new[] { new FirewallFinding("firewall-unreadable", "Firewall status could not be determined.", IsConcern: false) });
        }

        var findings = new List<FirewallFinding>();
        foreach (var p in profiles)
        {
            // One profile can add two findings, e.g. disabled with inbound Allow gives two; codes
            // carry the profile name so they stay distinct across profiles.
            if (!p.Enabled)
            {
                findings.Add(new FirewallFinding(
                    $"profile-disabled:{p.Profile}", $"The {p.Profile} firewall profile is turned off.", IsConcern: true));
            }

            if (p.DefaultInbound == FirewallAction.Allow)
            {
                findings.Add(new FirewallFinding(
                    $"inbound-allow:{p.Profile}", $"The {p.Profile} profile allows inbound connections by default.", IsConcern: true));
            }
        }

        // With no concerns, including an empty findings list, health is Healthy.
        var status = findings.Any(f => f.IsConcern) ? FirewallHealthStatus.Degraded : FirewallHealthStatus.Healthy;
        return new FirewallHealth(status, findings);
    }
}
