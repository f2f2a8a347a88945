namespace LanteLin.Contracts;

/// <summary>
/// VG-148 — bounded Windows Firewall rule result contract. Carries the structured Snapshot
/// access status plus a bounded rule page; returns counts and the page rather than an
/// unbounded rule list, and never exposes full program paths (see <see cref="FirewallRuleDto"/>).
/// </summary>
/// <param name="ProviderStatus">
/// FirewallAvailable / <see cref="VisibilityStatus.Limited"/> / <see cref="VisibilityStatus.NotSupported"/>.
/// </param>
/// <param name="Rules">The requested page of redacted rules, ordered for stable paging.</param>
/// <param name="TotalMatched">Rules matching the request's filters, before paging.</param>
/// <param name="TotalAvailable">All rules from the last scan, before filters/paging.</param>
/// <param name="UnreadableCount">Rules whose display strings could not be read last scan.</param>
/// <param name="Truncated">True when <see cref="Rules"/> holds fewer than <see cref="TotalMatched"/>.</param>
/// <param name="Offset">Page offset actually used.</param>
/// <param name="Limit">Page size actually used (bounded).</param>
/// <param name="LastScanUtc">UTC time of the last successful firewall rule scan, if any.</param>
/// <param name="Message">Plain explanation; names the Snapshot path when Limited.</param>
public sealed record FirewallRuleSetDto(
    string ProviderStatus,
    IReadOnlyList<FirewallRuleDto> Rules,
    int TotalMatched,
    int TotalAvailable,
    int UnreadableCount,
    bool Truncated,
    int Offset,
    int Limit,
    DateTimeOffset? LastScanUtc,
    string Message);
