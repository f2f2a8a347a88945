namespace LanteLin.Cloud.Client;

/// <summary>A no-op telemetry provider that discards every record.</summary>
public sealed class NullTelemetryProvider : ITelemetryProvider
{
    /// <summary>
    /// The constructor is private so the pipeline can fall back to one shared provider instead of
    /// allocating per pipeline.
    /// </summary>
    private NullTelemetryProvider() { }

    /// <summary>Gets the shared instance the pipeline uses when no provider is supplied.</summary>
    public static readonly NullTelemetryProvider Instance = new();

    /// <inheritdoc />
    public void RecordRequest(string operation, TimeSpan duration, bool success)
    {
        // Intentionally discards the record; telemetry is opt in.
    }
}
