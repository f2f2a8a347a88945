/*
 * Collects realtime pipeline counts that many threads may update at once, and hands them out as a
 * RealtimeMetricsSnapshot. Event counters change only through Interlocked increments or adds.
 * Queue depth and queued bytes are gauges that SetQueueState replaces outright. Snapshot reads
 * every field with Interlocked.Read, so callers can poll it at any moment without a lock or any
 * call order.
 */
using System.Threading;

namespace LanteLin.Core.Realtime;

/// <summary>
/// Thread-safe counters for the realtime pipeline, read as an immutable snapshot.
/// </summary>
public sealed class RealtimeMetrics
{
    /// <summary>
    /// These are longs so that Interlocked updates and reads stay atomic even in 32-bit processes,
    /// where a plain 64-bit read could tear.
    /// </summary>
    private long _observed, _excluded, _deduped, _enqueued;
    private long _droppedQueueFull, _droppedByteCap, _watcherOverflows;
    /// <summary>
    /// These two fields hold the latest values passed to SetQueueState, not running totals.
    /// </summary>
    private long _queueDepth, _queuedBytes;
    private long _scansRun, _scansFailed;
    private long _skippedMissing, _skippedDirectory, _skippedExcluded;
    private long _threatsHandled;
    private long _suspiciousAdvisory;
    private long _rescanItemsSubmitted, _rescansSkipped;
    private long _skippedOversize, _scanBackoffs;
    private long _sourceRestarts;
    private long _queuePressureEvents;

    public void IncObserved() => Interlocked.Increment(ref _observed);
    public void IncExcluded() => Interlocked.Increment(ref _excluded);
    public void IncDeduped() => Interlocked.Increment(ref _deduped);
    public void IncEnqueued() => Interlocked.Increment(ref _enqueued);
    public void IncDroppedQueueFull() => Interlocked.Increment(ref _droppedQueueFull);
    public void IncDroppedByteCap() => Interlocked.Increment(ref _droppedByteCap);
    public void IncWatcherOverflow() => Interlocked.Increment(ref _watcherOverflows);
    public void IncScanRun() => Interlocked.Increment(ref _scansRun);
    public void IncScanFailed() => Interlocked.Increment(ref _scansFailed);
    public void IncSkippedMissing() => Interlocked.Increment(ref _skippedMissing);
    public void IncSkippedDirectory() => Interlocked.Increment(ref _skippedDirectory);
    public void IncSkippedExcluded() => Interlocked.Increment(ref _skippedExcluded);
    public void IncThreatHandled() => Interlocked.Increment(ref _threatsHandled);
    public void IncSuspiciousAdvisory() => Interlocked.Increment(ref _suspiciousAdvisory);
    /// <summary>
    /// Adds a whole batch in one atomic step, so submitting 5 items raises the total by 5; the
    /// count is added as given, with no range check.
    /// </summary>
    public void AddRescanSubmitted(long count) => Interlocked.Add(ref _rescanItemsSubmitted, count);
    public void IncRescanSkipped() => Interlocked.Increment(ref _rescansSkipped);
    public void IncSkippedOversize() => Interlocked.Increment(ref _skippedOversize);
    public void IncScanBackoff() => Interlocked.Increment(ref _scanBackoffs);
    public void IncSourceRestart() => Interlocked.Increment(ref _sourceRestarts);
    public void IncQueuePressure() => Interlocked.Increment(ref _queuePressureEvents);

    /// <summary>
    /// Each exchange is atomic on its own, so a concurrent Snapshot can pair the depth from one
    /// call with the bytes from an earlier call.
    /// </summary>
    public void SetQueueState(int depth, long bytes)
    {
        Interlocked.Exchange(ref _queueDepth, depth);
        Interlocked.Exchange(ref _queuedBytes, bytes);
    }

    /// <summary>
    /// Fields are read one at a time, so one snapshot's values may come from slightly different
    /// moments. Casting the depth back to int loses nothing, because it was stored from an int.
    /// </summary>
    public RealtimeMetricsSnapshot Snapshot() => new(
        Interlocked.Read(ref _observed),
        Interlocked.Read(ref _excluded),
        Interlocked.Read(ref _deduped),
        Interlocked.Read(ref _enqueued),
        Interlocked.Read(ref _droppedQueueFull),
        Interlocked.Read(ref _droppedByteCap),
        Interlocked.Read(ref _watcherOverflows),
        (int)Interlocked.Read(ref _queueDepth),
        Interlocked.Read(ref _queuedBytes),
        Interlocked.Read(ref _scansRun),
        Interlocked.Read(ref _scansFailed),
        Interlocked.Read(ref _skippedMissing),
        Interlocked.Read(ref _skippedDirectory),
        Interlocked.Read(ref _skippedExcluded),
        Interlocked.Read(ref _threatsHandled),
        Interlocked.Read(ref _suspiciousAdvisory),
        Interlocked.Read(ref _rescanItemsSubmitted),
        Interlocked.Read(ref _rescansSkipped),
        Interlocked.Read(ref _skippedOversize),
        Interlocked.Read(ref _scanBackoffs),
        Interlocked.Read(ref _sourceRestarts),
        Interlocked.Read(ref _queuePressureEvents));
}
