namespace LanteLin.Cloud.Client;

/// <summary>A single recorded operation captured by <see cref="InMemoryTelemetryProvider"/>.</summary>
public sealed record CloudTelemetryRecord(string Operation, TimeSpan Duration, bool Success);
