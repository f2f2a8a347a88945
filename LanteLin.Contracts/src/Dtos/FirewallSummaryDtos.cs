namespace LanteLin.Contracts;

/// <summary>One firewall profile's state; enum values travel as their names.</summary>
public sealed record FirewallProfileStateDto(
    string Profile,
    bool Enabled,
    string DefaultInbound,
    string DefaultOutbound,
    bool BlockAllInbound);

/// <summary>Rule counts, overall or for one profile.</summary>
public sealed record FirewallRuleSummaryDto(int Total, int Enabled, int Inbound, int Outbound, int Allow, int Block);

/// <summary>Rule counts of one profile; Available is false when they could not be read.</summary>
public sealed record FirewallProfileRuleSummaryDto(string Profile, FirewallRuleSummaryDto Summary, bool Available);

/// <summary>One firewall health finding.</summary>
public sealed record FirewallFindingDto(string Code, string Message, bool IsConcern);

/// <summary>One firewall recommendation; Severity is the severity's name.</summary>
public sealed record FirewallRecommendationDto(string Id, string Title, string Detail, string Severity);
