/*
 * Turns a firewall scan's service state, provider status, per-profile settings and per-profile
 * rule counts into advisory recommendations. Evaluate collects findings in a fixed order (service,
 * readability, each profile, then disabled-rule counts) and sorts them by severity at the end. It
 * reads only its arguments and returns a new array.
 */
namespace LanteLin.Core.Firewall;

/// <summary>
/// Pure evaluator that turns observed firewall state into advisory remediation
/// recommendations. Deterministic and read-only: no platform access, no I/O,
/// no mutation. The same inputs always produce the same ordered output.
/// </summary>
public static class FirewallRecommendationEvaluator
{
    /// <summary>
    /// A profile is flagged only when both limits are met, so a few disabled rules in a small set,
    /// or many in a very large set, raise nothing.
    /// </summary>
    private const double DisabledRatioThreshold = 0.25;
    private const int DisabledCountThreshold = 50;

    /// <summary>Evaluates findings. The result is ordered by descending severity.</summary>
    public static IReadOnlyList<FirewallRecommendation> Evaluate(
        FirewallProviderStatus providerStatus,
        IReadOnlyList<FirewallProfileState> profiles,
        IReadOnlyList<FirewallProfileRuleSummary> profileRules,
        bool ruleSummaryAvailable,
        FirewallServiceState serviceState)
    {
        // profileRules is checked for null even when ruleSummaryAvailable is false.
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(profileRules);

        var findings = new List<FirewallRecommendation>();

        // Any service state other than Stopped or Unknown adds no finding.
        switch (serviceState)
        {
            case FirewallServiceState.Stopped:
                findings.Add(new FirewallRecommendation(
                    "service-stopped",
                    "Start the Windows Firewall service",
                    "The Windows Firewall service (mpssvc) is not running, so the firewall is not protecting this device.",
                    FirewallRecommendationSeverity.Critical));
                break;
            case FirewallServiceState.Unknown:
                findings.Add(new FirewallRecommendation(
                    "service-state-unknown",
                    "Verify the Windows Firewall service",
                    "The Windows Firewall service (mpssvc) state could not be determined.",
                    FirewallRecommendationSeverity.Low));
                break;
        }

        if (providerStatus == FirewallProviderStatus.Unavailable)
        {
            findings.Add(new FirewallRecommendation(
                "status-unreadable",
                "Firewall status could not be read",
                "Windows Firewall status was unavailable; protection state cannot be confirmed.",
                FirewallRecommendationSeverity.Low));
        }

        // A profile that is off and also allows inbound by default gets two High findings, and
        // each code carries the profile name so the codes stay distinct across profiles.
        foreach (var profile in profiles)
        {
            if (!profile.Enabled)
            {
                findings.Add(new FirewallRecommendation(
                    $"enable-profile:{profile.Profile}",
                    $"Enable the {profile.Profile} firewall profile",
                    $"The {profile.Profile} firewall profile is turned off; inbound/outbound filtering is not enforced for it.",
                    FirewallRecommendationSeverity.High));
            }

            if (profile.DefaultInbound == FirewallAction.Allow)
            {
                findings.Add(new FirewallRecommendation(
                    $"inbound-block:{profile.Profile}",
                    $"Block inbound by default on the {profile.Profile} profile",
                    $"The {profile.Profile} profile allows inbound connections by default; blocking by default is recommended.",
                    FirewallRecommendationSeverity.High));
            }
        }

        if (ruleSummaryAvailable)
        {
            // Entries marked unavailable are skipped even when the overall summary is available.
            foreach (var rule in profileRules.Where(r => r.Available))
            {
                var disabled = rule.Summary.Total - rule.Summary.Enabled;
                // Example: Total 200 and Enabled 140 give 60 disabled, which meets both 50 and
                // 0.25×200=50, so a finding is added. With Total 1000, 60 disabled falls short of
                // 250 and nothing is added.
                if (rule.Summary.Total > 0
                    && disabled >= DisabledCountThreshold
                    && disabled >= DisabledRatioThreshold * rule.Summary.Total)
                {
                    // Math.Round rounds halves to even by default, so 12.5% shows as 12. The Total
                    // > 0 check keeps this division defined.
                    var percent = (int)Math.Round(100.0 * disabled / rule.Summary.Total);
                    findings.Add(new FirewallRecommendation(
                        $"disabled-rules:{rule.Profile}",
                        $"Review disabled rules on the {rule.Profile} profile",
                        $"{disabled} of {rule.Summary.Total} {rule.Profile} firewall rules ({percent}%) are disabled; review whether they are still needed.",
                        FirewallRecommendationSeverity.Low));
                }
            }
        }

        // Sorting uses the enum's underlying values in descending order. OrderByDescending is
        // stable, so findings of equal severity keep the order they were added in.
        return findings
            .OrderByDescending(r => r.Severity)
            .ToArray();
    }
}
