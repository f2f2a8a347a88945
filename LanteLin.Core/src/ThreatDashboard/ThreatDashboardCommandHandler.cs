using LanteLin.Contracts;
using LanteLin.Core.ScanIntelligence;

namespace LanteLin.Core.ThreatDashboard;

/// <summary>
/// Command handler for <c>GetThreatDashboardAsync</c> (REQ-SEC-THREATDASH-001). It reads the already-
/// persisted, already-redacted (§2.38) data sources via fresh parses — the shared
/// <see cref="IScanIntelligenceProvider"/> (the same redacted extraction scan_intelligence uses — no
/// separate detection store, REQ-SEC-THREATDASH-003) plus small host/summary lists and the remediation
/// count, injected as delegates by the Service composition root — and returns their counts + top lists.
/// This is a pure read (no mutation, fresh per call — REQ-SEC-THREATDASH-004). A per-source failure is
/// swallowed (back-end uptime); an over-budget process is NEVER aborted — an empty/zero response is
/// returned instead (HARD issue #24 — fail open, never block the user).
/// </summary>
public sealed class ThreatDashboardCommandHandler : IThreatDashboardCommandHandler
{
    private readonly IScanIntelligenceProvider _detections;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _blockedDomains;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _usbEvents;
    private readonly Func<CancellationToken, Task<int>> _openRemediations;
    private readonly Func<DateTimeOffset> _nowUtc;

    public ThreatDashboardCommandHandler(
        IScanIntelligenceProvider detections,
        Func<CancellationToken, Task<IReadOnlyList<string>>> blockedDomains,
        Func<CancellationToken, Task<IReadOnlyList<string>>> usbEvents,
        Func<CancellationToken, Task<int>> openRemediations,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _detections = detections ?? throw new ArgumentNullException(nameof(detections));
        _blockedDomains = blockedDomains ?? throw new ArgumentNullException(nameof(blockedDomains));
        _usbEvents = usbEvents ?? throw new ArgumentNullException(nameof(usbEvents));
        _openRemediations = openRemediations ?? throw new ArgumentNullException(nameof(openRemediations));
        // Tests can inject a fixed clock so the trend buckets stay stable.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<GetThreatDashboardResponse> GetAsync(GetThreatDashboardRequest request, CancellationToken cancellationToken)
    {
        // Each value starts empty or zero, so a source that fails leaves its default in place. The
        // dashboard still renders, showing zero for that source.
        IReadOnlyList<DetectionRecord> det = Array.Empty<DetectionRecord>();
        IReadOnlyList<string> domains = Array.Empty<string>();
        IReadOnlyList<string> usb = Array.Empty<string>();
        var openRem = 0;
        // Each source sits in its own try so one failure does not hide the others. The bare catch
        // also swallows cancellation.
        try { det = await _detections.GetDetectionsAsync(cancellationToken).ConfigureAwait(false); } catch { }
        try { domains = await _blockedDomains(cancellationToken).ConfigureAwait(false); } catch { }
        try { usb = await _usbEvents(cancellationToken).ConfigureAwait(false); } catch { }
        try { openRem = await _openRemediations(cancellationToken).ConfigureAwait(false); } catch { }

        return new GetThreatDashboardResponse(ThreatDashboardCalculator.Compute(det, domains, usb, openRem, _nowUtc()));
    }
}
