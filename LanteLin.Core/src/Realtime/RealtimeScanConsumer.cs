/*
 * A single background loop takes events off the shared queue in batches of at most
 * MaxConcurrentScans, runs ProcessAsync for every path in the batch at once, and then decides how
 * long to wait before taking the next batch. ProcessAsync filters the path, calls the injected
 * scan delegate and updates the shared metrics. The concurrent calls share one failure counter,
 * changed only through Interlocked, and one backoff. Dispose cancels the loop's token and waits
 * briefly for the loop to end.
 */
using LanteLin.Core.Scanning;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Realtime;

/// <summary>
/// Drains the <see cref="RealtimeEventQueue"/> every <see cref="RealtimeConfiguration.PumpInterval"/>,
/// scanning up to <see cref="RealtimeConfiguration.MaxConcurrentScans"/> files at once. Missing
/// files, directories, excluded paths and files over the inspection size are skipped; after
/// <see cref="RealtimeConfiguration.ScanFailureBackoffThreshold"/> failed scans in a row the
/// consumer backs off; in battery mode it pauses between scans. The scan delegate (the real-time
/// orchestrator) hands threats to its own threat handler.
/// </summary>
public sealed class RealtimeScanConsumer : IDisposable
{
    private readonly RealtimeEventQueue _queue;
    private readonly RealtimeConfiguration _config;
    private readonly RealtimeMetrics _metrics;
    private readonly Func<string, CancellationToken, Task<MergedVerdict>> _scan;
    private readonly RealtimeBackoff _backoff;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    /// <summary>
    /// Counts failed scans since the last successful one, across batches; any successful scan sets
    /// it back to 0.
    /// </summary>
    private int _consecutiveFailures;

    public RealtimeScanConsumer(
        RealtimeEventQueue queue,
        RealtimeConfiguration config,
        RealtimeMetrics metrics,
        Func<string, CancellationToken, Task<MergedVerdict>> scan)
    {
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
        _scan = scan ?? throw new ArgumentNullException(nameof(scan));
        _backoff = new RealtimeBackoff(config.BackoffBase, config.BackoffMax);
    }

    /// <summary>
    /// The ??= stops a second Start call from starting a second loop once the first task is stored.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        // A configured value of 0 or less still gives a batch size of 1, so the loop keeps
        // dequeuing.
        var batchSize = Math.Max(1, _config.MaxConcurrentScans);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var batch = new List<RealtimeEvent>(batchSize);
                // Stops when the batch is full, when the queue is empty, or when the queue hands
                // back a null event.
                while (batch.Count < batchSize && _queue.TryDequeue(out var ev) && ev is not null)
                {
                    batch.Add(ev);
                }

                _metrics.SetQueueState(_queue.Count, _queue.QueuedBytes);
                if (batch.Count == 0)
                {
                    // Idle wait; cancelling the token throws here, and the catch below ends the
                    // loop.
                    await Task.Delay(_config.PumpInterval, ct).ConfigureAwait(false);
                    continue;
                }

                // The whole batch finishes before the next one is taken, so no more than batchSize
                // scans run at once.
                await Task.WhenAll(batch.Select(e => ProcessAsync(e.Path, ct))).ConfigureAwait(false);
                // Example: with a threshold of 3, a batch that brings the counter to 3 makes the
                // loop wait the RealtimeBackoff delay. It waits again after every later batch
                // until a scan succeeds and resets the counter.
                if (_consecutiveFailures >= _config.ScanFailureBackoffThreshold)
                {
                    _metrics.IncScanBackoff();
                    await Task.Delay(_backoff.Next(), ct).ConfigureAwait(false);
                }
                else if (_config.BatteryMode)
                {
                    await Task.Delay(_config.BatteryInterScanDelay, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
        }
    }

    private async Task ProcessAsync(string path, CancellationToken ct)
    {
        if (Directory.Exists(path))
        {
            _metrics.IncSkippedDirectory();
            return;
        }

        var info = new FileInfo(path);
        if (!info.Exists)
        {
            _metrics.IncSkippedMissing();
            return;
        }

        // Checked again here: the exclusions may have changed since the event was queued.
        if (_config.IsExcluded(path))
        {
            _metrics.IncSkippedExcluded();
            return;
        }

        if (info.Length > _config.MaxInspectFileSizeBytes)
        {
            _metrics.IncSkippedOversize();
            return;
        }

        MergedVerdict verdict;
        try
        {
            verdict = await _scan(path, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            _metrics.IncScanFailed();
            Interlocked.Increment(ref _consecutiveFailures);
            return;
        }

        _metrics.IncScanRun();
        // An Error, Unavailable or Timeout outcome counts as a failure, the same as a thrown
        // exception.
        if (verdict.Outcome is EngineOutcome.Error or EngineOutcome.Unavailable or EngineOutcome.Timeout)
        {
            _metrics.IncScanFailed();
            Interlocked.Increment(ref _consecutiveFailures);
            return;
        }

        Interlocked.Exchange(ref _consecutiveFailures, 0);
        _backoff.Reset();
        if (verdict.Outcome == EngineOutcome.Threat)
            _metrics.IncThreatHandled();
        else if (verdict.Outcome is EngineOutcome.Suspicious or EngineOutcome.CloudOnly)
            _metrics.IncSuspiciousAdvisory();
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            // Waits at most five seconds. A faulted loop surfaces here as an AggregateException,
            // which is ignored.
            _loop?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }

        _cts.Dispose();
    }
}
