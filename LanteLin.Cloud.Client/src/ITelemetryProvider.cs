namespace LanteLin.Cloud.Client;

/// <summary>
/// Records vendor neutral request telemetry. Implementations are application supplied; the
/// default is a no-op so the gateway does not tie callers to a specific telemetry vendor.
/// </summary>
public interface ITelemetryProvider
{
    /// <summary>Records a completed request.</summary>
    void RecordRequest(string operation, TimeSpan duration, bool success);
}
