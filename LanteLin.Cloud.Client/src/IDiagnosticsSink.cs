namespace LanteLin.Cloud.Client;

/// <summary>A severity level for gateway diagnostics.</summary>
public enum DiagnosticLevel
{
    /// <summary>Verbose detail useful while troubleshooting.</summary>
    Debug,

    /// <summary>Routine operational information.</summary>
    Info,

    /// <summary>An unexpected but recoverable condition.</summary>
    Warning,

    /// <summary>An operation failed.</summary>
    Error,
}

/// <summary>
/// Receives gateway diagnostic messages. Implementations are application supplied and may write
/// to a logger, a trace, or nothing at all. The default is a no-op sink.
/// </summary>
public interface IDiagnosticsSink
{
    /// <summary>Writes a diagnostic message at the specified level.</summary>
    void Write(DiagnosticLevel level, string message);
}
