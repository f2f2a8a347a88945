namespace LanteLin.Contracts;

/// <summary>Live status of the real-time monitor.</summary>
public sealed record RealtimeStatusDto(
    bool RealtimeEnabled,
    RealtimeMonitoringState MonitoringState,
    RealtimeMetricsDto Metrics,
    string AmsiState);

/// <summary>The real-time monitor's counters since the service started.</summary>
public sealed record RealtimeMetricsDto(
    long QueueDepth,
    long QueueBytes,
    long ScansCompleted,
    long ThreatsFound,
    long SuspiciousEvents,
    long BehaviorAlerts);

public sealed record GetRealtimeStatusRequest;
