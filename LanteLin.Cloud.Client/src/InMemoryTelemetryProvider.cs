using System.Collections.Concurrent;

namespace LanteLin.Cloud.Client;

/// <summary>
/// Captures request telemetry in memory so applications and tests can inspect successes and
/// failures without depending on Sentry or ASP.NET Core tracing.
/// </summary>
public sealed class InMemoryTelemetryProvider : ITelemetryProvider
{
    /// <summary>
    /// A concurrent queue lets parallel requests record telemetry without locks, and it keeps
    /// records in insertion order.
    /// </summary>
    private readonly ConcurrentQueue<CloudTelemetryRecord> _records = new();

    /// <summary>Gets the recorded operations, oldest first.</summary>
    public IReadOnlyCollection<CloudTelemetryRecord> Records => _records.ToArray();

    /// <inheritdoc />
    public void RecordRequest(string operation, TimeSpan duration, bool success) =>
        _records.Enqueue(new CloudTelemetryRecord(operation, duration, success));
}
