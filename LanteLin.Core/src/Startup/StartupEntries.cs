namespace LanteLin.Core.Startup;

/// <summary>One entry in one autorun/persistence location, with its raw command string.</summary>
public sealed record AutostartEntry(
    AutostartSource Source,
    string Location,
    string Name,
    string? Command);

/// <summary>
/// PreviousCommand is set only for Modified changes; Added and Removed leave it null.
/// </summary>
public sealed record StartupChange(
    StartupChangeType Type,
    AutostartEntry Entry,
    string? PreviousCommand = null);

/// <summary>
/// Entries is the full current set; Changes is relative to the baseline, with BaselineState
/// describing it.
/// </summary>
public sealed record StartupScanResult(
    IReadOnlyList<AutostartEntry> Entries,
    IReadOnlyList<StartupChange> Changes,
    StartupBaselineState BaselineState,
    DateTimeOffset ScannedAtUtc,
    string Message);

/// <summary>Outcome of loading a persisted baseline: the loaded entries together with a status
/// describing how the load went.</summary>
public sealed record BaselineLoad(
    IReadOnlyList<AutostartEntry> Entries,
    BaselineLoadStatus Status);
