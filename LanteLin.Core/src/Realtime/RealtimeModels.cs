namespace LanteLin.Core.Realtime;

/// <summary>Point-in-time realtime metrics, safe to serialize to the UI.</summary>
public sealed record RealtimeMetricsSnapshot(
    long Observed,
    long Excluded,
    long Deduped,
    long Enqueued,
    long DroppedQueueFull,
    long DroppedByteCap,
    long WatcherOverflows,
    int QueueDepth,
    long QueuedBytes,
    long ScansRun,
    long ScansFailed,
    long SkippedMissing,
    long SkippedDirectory,
    long SkippedExcluded,
    long ThreatsHandled,
    long SuspiciousAdvisory,
    long RescanItemsSubmitted,
    long RescansSkipped,
    long SkippedOversize,
    long ScanBackoffs,
    long SourceRestarts,
    long QueuePressureEvents);

/// <summary>The realtime monitor's running state plus its metrics.</summary>
public sealed record RealtimeMonitorStatus(bool IsRunning, RealtimeMetricsSnapshot Metrics);
