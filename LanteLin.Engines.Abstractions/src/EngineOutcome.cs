namespace LanteLin.Engines.Abstractions;

public enum EngineOutcome
{
    Clean,
    Suspicious,
    Threat,
    /// <summary>
    /// Error, Timeout, Skipped and Unsupported report that the scan gave no Clean/Suspicious/Threat
    /// result.
    /// </summary>
    Error,
    Timeout,
    Skipped,
    Unsupported,
    /// <summary>The engine could not run (not installed, not started, or failed to load).</summary>
    Unavailable,
    /// <summary>The file is an online-only cloud placeholder and was not read.</summary>
    CloudOffline,
    /// <summary>Only the cloud reputation flagged the file: surfaced for triage, never acted on.</summary>
    CloudOnly,

    // Other names callers use for the same outcomes.
    Ok = Clean,
    Blocked = Threat,
    Infected = Threat,
    ThreatFound = Threat,
    NotSupported = Unsupported,
    NotApplicable = Unsupported,
}
