namespace LanteLin.Core.Startup;

/// <summary>Where an autostart entry lives.</summary>
public enum AutostartSource
{
    RunKey,
    RunOnceKey,
    StartupFolder,
    Service,
    ScheduledTask,
}

/// <summary>How loading the persisted baseline went.</summary>
public enum BaselineLoadStatus
{
    Loaded,
    Corrupt,
    NotFound,
}

/// <summary>What the last scan did with the baseline.</summary>
public enum StartupBaselineState
{
    Established,
    Compared,
    Recreated,
}

/// <summary>Kind of drift against the baseline.</summary>
public enum StartupChangeType
{
    Added,
    Removed,
    Modified,
}

/// <summary>Heuristic reputation of one autostart entry.</summary>
public enum StartupReputation
{
    Unknown,
    Trusted,
    Neutral,
    Suspicious,
}

/// <summary>Kind of folder an autostart target runs from.</summary>
public enum StartupPathCategory
{
    Unknown,
    SystemProtected,
    ProgramFiles,
    UserWritable,
    Other,
}

/// <summary>What happened to the startup baseline, for its audit trail.</summary>
public enum StartupBaselineAuditAction
{
    Established,
    Recreated,
    Accepted,
    Reset,
}

/// <summary>One entry of the startup baseline audit trail.</summary>
public sealed record StartupBaselineAuditRecord(
    DateTimeOffset TimestampUtc,
    StartupBaselineAuditAction Action,
    int EntryCount,
    string? Note);
