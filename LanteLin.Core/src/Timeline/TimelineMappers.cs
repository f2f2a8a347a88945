using LanteLin.Contracts;

namespace LanteLin.Core.Timeline;

/// <summary>
/// The per-source mappers (REQ-SEC-TIMELINE-001). Each converts an existing read-back DTO into the one
/// unified <see cref="TimelineEventDto"/>. Each mapper is TOTAL over an empty input (returns no events —
/// the graceful empty-state AC) and NEVER carries a raw payload into a <c>Summary</c> (REQ-SEC-TIMELINE-002/003
/// — discipline 70 / §2.37). <c>Occurred</c> is the event's own local-clock seconds; no cross-source merge is
/// done here (REQ-SEC-TIMELINE-006).
/// </summary>
public static class TimelineMappers
{
    /// <summary>
    /// Every quarantine item maps to severity "High", and it is the only mapper that carries a
    /// source id (the item Id) into the event.
    /// </summary>
    public static IReadOnlyList<TimelineEventDto> FromQuarantine(IReadOnlyList<QuarantineItem> items) =>
        items.Select(i => new TimelineEventDto(i.DetectedAt, "Quarantine", "High", "Quarantine", i.Id,
            "Detected: " + i.ThreatName, i.OriginalPath)).ToArray();

    /// <summary>
    /// USB events are always "Low" with no source id; the action text becomes the summary and the
    /// detail is passed through unchanged.
    /// </summary>
    public static IReadOnlyList<TimelineEventDto> FromUsb(IReadOnlyList<UsbAuditItemDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "USB", "Low", "USB", null, i.Action, i.Detail)).ToArray();

    public static IReadOnlyList<TimelineEventDto> FromSoftware(IReadOnlyList<SoftwareChangeItemDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "Software", "Info", "Software", null,
            i.Change + ": " + i.Name, i.Detail)).ToArray();

    public static IReadOnlyList<TimelineEventDto> FromAction(IReadOnlyList<ActionHistoryItemDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "Action", "Info", "Action Center", i.ActionId,
            i.Event, i.Detail)).ToArray();

    public static IReadOnlyList<TimelineEventDto> FromShred(IReadOnlyList<ShredAuditItemDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "Shred", "Info", "Data Protection", null,
            "Shred: " + i.Outcome, i.Path)).ToArray();

    /// <summary>
    /// Only firewall records flagged IsConcern are raised to "High"; every other firewall record
    /// stays "Info".
    /// </summary>
    public static IReadOnlyList<TimelineEventDto> FromFirewall(IReadOnlyList<FirewallAuditRecordDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "Firewall",
            i.IsConcern ? "High" : "Info", "Firewall", null, i.Kind, i.Description)).ToArray();

    /// <summary>
    /// A blank or whitespace RiskLevel falls back to "Medium"; any other value is passed through
    /// verbatim, so severities outside the usual set can reach the filter. A null Detail becomes an
    /// empty string.
    /// </summary>
    public static IReadOnlyList<TimelineEventDto> FromWeb(IReadOnlyList<WebProtectionAuditItemDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "Browser",
            string.IsNullOrWhiteSpace(i.RiskLevel) ? "Medium" : i.RiskLevel, "Browser", null,
            i.Action + ": " + i.Host, i.Detail ?? string.Empty)).ToArray();

    /// <summary>
    /// When Detail is null the observed state is shown instead, so a watchdog event can still carry
    /// context.
    /// </summary>
    public static IReadOnlyList<TimelineEventDto> FromWatchdog(IReadOnlyList<WatchdogHistoryItemDto> items) =>
        items.Select(i => new TimelineEventDto(i.TimestampUtc, "Tamper", "Medium", "Tamper Watchdog", null,
            i.Action, i.Detail ?? i.ObservedState)).ToArray();
}
