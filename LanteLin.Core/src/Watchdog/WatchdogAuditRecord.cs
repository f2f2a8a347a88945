namespace LanteLin.Core.Watchdog;

/// <summary>
/// One watchdog observation. Sanitized by construction: only a timestamp, an
/// action verb, the observed service-state name, and a short bounded detail —
/// never file contents, paths, secrets, or keys.
/// </summary>
public sealed record WatchdogAuditRecord(
    DateTimeOffset TimestampUtc,
    string Action,
    string ObservedState,
    string? Detail);
