namespace LanteLin.Cloud.Client;

/// <summary>A no-op diagnostics sink that discards every message.</summary>
public sealed class NullDiagnosticsSink : IDiagnosticsSink
{
    /// <summary>
    /// The constructor is private so the pipeline can fall back to one shared sink when none is
    /// supplied.
    /// </summary>
    private NullDiagnosticsSink() { }

    /// <summary>Gets the shared instance the pipeline uses when no sink is supplied.</summary>
    public static readonly NullDiagnosticsSink Instance = new();

    /// <inheritdoc />
    public void Write(DiagnosticLevel level, string message)
    {
        // Intentionally discards the message; diagnostics are opt in.
    }
}
