namespace LanteLin.Contracts;

/// <summary>
/// Aggregated threat-dashboard projection served to the GUI's Threat Center.
/// Carries the four headline counts plus four ranked top-N lists and a
/// bucketed trend series. All numbers are computed from the most recent
/// ~30 days of the audit log; ordering matches the agent's per-list
/// comparer (descending count, ascending key) so the UI can render
/// directly without resorting.
/// </summary>
public sealed record ThreatDashboardDto(
    int TotalDetections,
    int BlockedDomains,
    int UsbEvents,
    int OpenRemediations,
    IReadOnlyList<ThreatCountDto> TopThreats,
    IReadOnlyList<ThreatCountDto> TopPaths,
    IReadOnlyList<ThreatCountDto> TopBlockedDomains,
    IReadOnlyList<ThreatCountDto> TopUsbEvents,
    IReadOnlyList<TrendPointDto> Trend);

/// <summary>
/// Empty query for the read-only threat-dashboard request. The v1
/// agent ignores any incoming payload and always returns the rolling
/// 30-day window.
/// </summary>
public sealed record GetThreatDashboardRequest;

/// <summary>
/// Response envelope for <see cref="GetThreatDashboardRequest"/>. The
/// GUI's <c>IAgentClient.GetThreatDashboardAsync</c> unwraps
/// <see cref="Dashboard"/>; the envelope survives the
/// <c>AgentClientEnvelope&lt;T&gt;</c> wrapping the IPC transport
/// applies on the wire.
/// </summary>
public sealed record GetThreatDashboardResponse(ThreatDashboardDto Dashboard);
