namespace LanteLin.Contracts;

/// <summary>
/// v2 M-09: cross-domain security timeline. Backend aggregates from
/// audit log, isolation, state, updater, incident events into a single
/// chronological feed.
/// </summary>
public sealed record TimelineEventDto(
    DateTimeOffset TimestampUtc,
    string Category,       // Audit | Isolation | State | Updater | Incident
    string Severity,       // Info | Low | Medium | High
    string Source,
    string SourceEventId,  // primary key in source domain; used for deep link
    string Title,
    string Detail);

/// <summary>
/// Both filters are optional; null leaves that dimension unfiltered. Max defaults to 200 events per
/// reply.
/// </summary>
public sealed record GetSecurityTimelineRequest(
    string? Category = null,
    string? MinSeverity = null,
    int Max = 200);

/// <summary>
/// Total is carried separately from Events, so it can exceed Events.Count when Max truncates the
/// list.
/// </summary>
public sealed record GetSecurityTimelineResponse(
    IReadOnlyList<TimelineEventDto> Events,
    int Total);
