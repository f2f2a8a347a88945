/*
 * Immutable records for startup-entry protection: parameterless requests for reading status,
 * rescanning and accepting a baseline, each answered with the same status snapshot of total
 * entries, per-source counts and detected changes.
 */
namespace LanteLin.Contracts;

public sealed record StartupChangeDto(
    string ChangeType,
    AutostartEntryDto Entry,
    string? PreviousCommand);

public sealed record StartupSourceCount(
    string Source,
    int Count);

/// <summary>
/// MonitoringActive defaults to false, so a status built without it reports monitoring as inactive.
/// </summary>
public sealed record StartupProtectionStatusDto(
    int TotalEntries,
    IReadOnlyList<StartupSourceCount> CountsBySource,
    IReadOnlyList<StartupChangeDto> Changes,
    string BaselineState,
    DateTimeOffset? LastScanUtc,
    string Message,
    bool MonitoringActive = false);

/// <summary>
/// Request records carry no fields, so the record type alone identifies the call.
/// </summary>
public sealed record GetStartupProtectionStatusRequest;

public sealed record GetStartupProtectionStatusResponse(
    StartupProtectionStatusDto Status);

public sealed record RescanStartupRequest;

public sealed record RescanStartupResponse(
    StartupProtectionStatusDto Status);

public sealed record StartupBaselineAuditRecordDto(
    DateTimeOffset TimestampUtc,
    string Action,
    int EntryCount,
    string Note);

public sealed record AcceptStartupBaselineRequest;

public sealed record AcceptStartupBaselineResponse(
    StartupProtectionStatusDto Status);
