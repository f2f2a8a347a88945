namespace LanteLin.Core.Firewall;

/// <summary>
/// A safe, optional remediation suggestion derived from a firewall finding (plan §18). Plain-language
/// and user-confirmed: LanteLin never enables a profile or relaxes a rule without explicit consent.
/// </summary>
public sealed record FirewallRecommendation(
    string Id,
    string Title,
    string Detail,
    FirewallRecommendationSeverity Severity);
