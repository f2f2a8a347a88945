using LanteLin.Contracts;
using LanteLin.Core.ScanIntelligence;

namespace LanteLin.Core.ThreatDashboard;

/// <summary>
/// Composes the read-only <see cref="ThreatDashboardDto"/> (REQ-SEC-THREATDASH-001). The threat trend /
/// top threats / top paths come from <see cref="ScanIntelligenceCalculator"/> over the SAME redacted
/// detections (REQ-SEC-THREATDASH-003 — one source, no separate detection store). Blocked-domain and
/// USB-event totals, and the most-frequent slices among them (REQ-SEC-THREATDASH-002), are grouped from the
/// already-resolved, already-sanitized (§2.38) host/action summaries. Pure + deterministic (given fixed
/// inputs); no I/O, no process abort.
/// </summary>
public static class ThreatDashboardCalculator
{
    public const int TopN = 10;

    public static ThreatDashboardDto Compute(
        IReadOnlyList<DetectionRecord> detections,
        IReadOnlyList<string> blockedDomains,
        IReadOnlyList<string> usbEvents,
        int openRemediations,
        DateTimeOffset nowUtc)
    {
        // The trend is bucketed relative to nowUtc, so a fixed clock gives repeatable output.
        var intel = ScanIntelligenceCalculator.Compute(detections, nowUtc); // top threats/paths + trend
        return new ThreatDashboardDto(
            detections.Count,
            blockedDomains.Count,
            usbEvents.Count,
            openRemediations,
            intel.TopThreats,
            intel.TopPaths,
            TopCounts(blockedDomains),
            TopCounts(usbEvents),
            intel.Trend);
    }

    /// <summary>
    /// Blank keys are dropped and keys are grouped case-insensitively, so "USB" and "usb" count as
    /// one. Ties in count are broken by key ordinal-ignore-case, which keeps the order
    /// deterministic. Example: [a, A, b] gives (a,2),(b,1). Each group's Key is its first
    /// occurrence.
    /// </summary>
    private static IReadOnlyList<ThreatCountDto> TopCounts(IEnumerable<string> keys) =>
        keys.Where(k => !string.IsNullOrWhiteSpace(k))
            .GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ThreatCountDto(g.Key, g.Count()))
            .OrderByDescending(x => x.Count).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Take(TopN).ToArray();
}
