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
}
