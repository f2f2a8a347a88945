using System;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

// ---------------------------------------------------------------------------
// Scan lifecycle types
// ---------------------------------------------------------------------------

/// <summary>
/// What kind of scan the user wants to perform.
/// </summary>
public enum ScanType
{
    /// <summary>
    /// Explicit values keep each member's number fixed; System.Text.Json writes enums as those
    /// numbers unless a string converter is set, so reordering would change what the other side
    /// reads.
    /// </summary>
    Quick = 0,
    Full = 1,
    Custom = 2,
    /// <summary>A removable drive, scanned when it is plugged in.</summary>
    Removable = 3
}

/// <summary>
/// Lifecycle state of a scan job.
/// </summary>
public enum ScanState
{
    /// <summary>
    /// Numbers are fixed explicitly so service and interface agree on the serialized value; new
    /// states belong at the end.
    /// </summary>
    Idle = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    Cancelled = 4,
    Failed = 5,
    Queued = 6,
    /// <summary>Ended without a conclusive result (no engine could decide); never a clean result.</summary>
    Incomplete = 7,

    // Other names callers use for the same states.
    Scanning = Running,
    DetectorUnavailable = Incomplete,
    Abandoned = Incomplete
}

/// <summary>
/// Parameters for starting a new scan job.
/// </summary>
public sealed record ScanRequest(ScanType Type, string? Path = null);

/// <summary>
/// Snapshot of scan progress.
/// </summary>
public sealed record ScanStatus(
    Guid JobId,
    ScanState State,
    int PercentComplete,
    string? CurrentPath,
    int FilesScanned,
    int ThreatsFound,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? ErrorMessage,
    int FilesUnscanned = 0,
    int FilesSkipped = 0)
{
    /// <summary>
    /// Shared default before any job exists; its Guid.Empty JobId marks that no scan has been
    /// started.
    /// </summary>
    public static ScanStatus Idle { get; } = new ScanStatus(
        JobId: Guid.Empty,
        State: ScanState.Idle,
        PercentComplete: 0,
        CurrentPath: null,
        FilesScanned: 0,
        ThreatsFound: 0,
        StartedAt: null,
        CompletedAt: null,
        ErrorMessage: null);
}

// ---------------------------------------------------------------------------
// IPC request / response pairs
// ---------------------------------------------------------------------------

public sealed record StartScanRequest(ScanRequest Request);

/// <summary>
/// Carries the id that later cancel and pause requests must send back.
/// </summary>
public sealed record StartScanResponse(Guid JobId);

public sealed record CancelScanRequest(Guid JobId);

public sealed record CancelScanResponse(bool Accepted);

public sealed record PauseScanRequest(Guid JobId);

public sealed record PauseScanResponse(bool Accepted);
