/*
 * Runs one scan job at a time in the background and scans single files on demand, merging verdicts
 * from every registered engine. StartScanAsync resets the shared state under _gate and starts
 * RunAsync. RunAsync streams target paths through a bounded channel to a fixed pool of workers,
 * and each worker sends its file through ProcessItemAsync. That method applies exclusions and the
 * placeholder check, fans the file out to the engines, merges their verdicts and reports to the
 * sinks. Pause, resume and cancel change the flags and the resume signal held under _gate, which
 * the producer and workers poll between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanteLin.Contracts;
using LanteLin.Core.Exclusions;
using LanteLin.Engines.Abstractions;


namespace LanteLin.Core.Scanning;

public sealed class ScanOrchestrator : IScanOrchestrator, IAsyncDisposable
{
    /// <summary>
    /// Supplies the paths to scan as an async stream; it is consumed only by the producer task in
    /// RunAsync.
    /// </summary>
    private readonly IScanTargetProvider _targetProvider;
    private readonly IReadOnlyList<IVerdictScanEngine> _engines;
    /// <summary>
    /// Engine id to priority, passed to VerdictMerge.Merge for every file; see the constructor for
    /// how duplicate ids resolve.
    /// </summary>
    private readonly IReadOnlyDictionary<string, int> _priorities;
    private readonly IScanResultSink _resultSink;
    private readonly IThreatSink _threatSink;
    private readonly ISuspicionSink _suspicionSink;
    private readonly IScanProgressReporter _progressReporter;
    private readonly IThreatHandler? _threatHandler;
    private readonly ScanOrchestratorOptions _options;
    private readonly IExclusionService? _exclusions;
    private readonly IScanHistoryStore? _history;

    /// <summary>
    /// Guards _cts, _run, _status, _cancelRequested, _paused and _resumeSignal, which callers and
    /// the scan tasks all read and write.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _run;
    private ScanStatus _status = ScanStatus.Idle;
    private bool _cancelRequested;
    private bool _paused;
    /// <summary>
    /// One completion source shared by every task waiting in WaitWhilePausedAsync; completing it
    /// wakes them all at once.
    /// </summary>
    private TaskCompletionSource<bool>? _resumeSignal;
    /// <summary>
    /// Admits one holder at a time, so threat reports and threat handling from the concurrent
    /// workers and ScanItemAsync callers never overlap.
    /// </summary>
    private readonly SemaphoreSlim _threatGate = new(1, 1);

    /// <summary>
    /// This constant and the next are both tested by IsOnlineOnlyPlaceholder; a file with either
    /// bit set is treated as online-only and is not opened for scanning.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;

    /// <summary>
    /// Hard ceiling on concurrent per-file workers. The fan-out happens at the
    /// file granularity (not chunks within a file), so memory peak is bounded by
    /// (workers × buffered file bytes).
    /// </summary>
    public const int MaxScanConcurrency = 8;

    /// <summary>Single-engine convenience (manual scans). Wraps the engine in a one-entry registry.</summary>
    public ScanOrchestrator(
        IScanTargetProvider targetProvider,
        IVerdictScanEngine engine,
        IScanResultSink? resultSink = null,
        IThreatSink? threatSink = null,
        IScanProgressReporter? progressReporter = null,
        ScanOrchestratorOptions? options = null,
        IThreatHandler? threatHandler = null,
        ISuspicionSink? suspicionSink = null,
        IExclusionService? exclusions = null,
        IScanHistoryStore? history = null)
        : this(targetProvider, new ScanEngineRegistry(new[] { engine ?? throw new ArgumentNullException(nameof(engine)) }), resultSink, threatSink, progressReporter, options, threatHandler, suspicionSink, exclusions, history)
    {
    }

    /// <summary>
    /// Primary constructor; the single-engine overload builds a one-entry registry and delegates
    /// here.
    /// </summary>
    public ScanOrchestrator(
        IScanTargetProvider targetProvider,
        ScanEngineRegistry registry,
        IScanResultSink? resultSink = null,
        IThreatSink? threatSink = null,
        IScanProgressReporter? progressReporter = null,
        ScanOrchestratorOptions? options = null,
        IThreatHandler? threatHandler = null,
        ISuspicionSink? suspicionSink = null,
        IExclusionService? exclusions = null,
        IScanHistoryStore? history = null)
    {
        _targetProvider = targetProvider ?? throw new ArgumentNullException(nameof(targetProvider));
        ArgumentNullException.ThrowIfNull(registry);
        _engines = registry.Engines;
        // Groups by Id so that duplicate ids cannot make ToDictionary throw. The first engine with
        // a given id supplies the priority, so engines "x"/5 and "x"/9 yield x → 5.
        _priorities = _engines.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First().Priority);
        // A single in-memory sink backs whichever of the result and threat sinks was not supplied,
        // so both defaults collect into one object.
        var sink = new InMemoryScanSink();
        _resultSink = resultSink ?? sink;
        _threatSink = threatSink ?? sink;
        // Falls back to the result sink, then the threat sink, if either also implements
        // ISuspicionSink, and only then to the in-memory sink.
        _suspicionSink = suspicionSink ?? resultSink as ISuspicionSink ?? threatSink as ISuspicionSink ?? sink;
        _progressReporter = progressReporter ?? NullScanProgressReporter.Instance;
        _threatHandler = threatHandler;
        _options = options ?? ScanOrchestratorOptions.Default;
        _exclusions = exclusions;
        _history = history;
    }

    public bool IsScanActive
    {
        get
        {
            lock (_gate)
            {
                var s = _status.State;
                // Counts Queued and Paused as active, not just Running; terminal states and Idle
                // return false.
                return s is ScanState.Queued or ScanState.Running or ScanState.Paused;
            }
        }
    }

    /// <summary>
    /// Returns the job id at once, without waiting for the scan. Any scan already running has its
    /// token cancelled, and that run reports Cancelled only while its job still owns _status.
    /// </summary>
    public Task<Guid> StartScanAsync(ScanRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var jobId = Guid.NewGuid();
        var startedAt = DateTimeOffset.UtcNow;
        CancellationToken token;
        lock (_gate)
        {
            // Cancels the previous job's token before replacing the source; otherwise the earlier
            // run would keep scanning alongside the new one.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            _cancelRequested = false;
            _paused = false;
            _resumeSignal = null;
            _status = new ScanStatus(
                JobId: jobId,
                State: ScanState.Running,
                PercentComplete: 0,
                CurrentPath: "Starting...",
                FilesScanned: 0,
                ThreatsFound: 0,
                StartedAt: startedAt,
                CompletedAt: null,
                ErrorMessage: null,
                FilesUnscanned: 0,
                FilesSkipped: 0);
            // The token is captured inside the lock, so RunAsync holds this job's token even if a
            // later StartScanAsync swaps _cts.
            token = _cts.Token;
            // Passes CancellationToken.None so the task always starts and RunAsync can report a
            // terminal state itself, even if it is cancelled at once.
            _run = Task.Run(() => RunAsync(jobId, request, startedAt, token), CancellationToken.None);
        }
        return Task.FromResult(jobId);
    }

    /// <summary>
    /// Drives a whole job from discovery to a final status and then records it in history. Counters
    /// are local, updated with Interlocked by the workers and copied into each reported ScanStatus.
    /// </summary>
    private async Task RunAsync(Guid jobId, ScanRequest request, DateTimeOffset startedAt, CancellationToken token)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires on either the job token or the timeout; the cancellation handler
        // tells the two apart by checking the job token.
        timeoutCts.CancelAfter(_options.Timeout);
        var ct = timeoutCts.Token;

        int filesScanned = 0, threatsFound = 0, filesUnscanned = 0, filesSkipped = 0;
        long lastReportTicks = 0;

        try
        {
            // A percentage of -1 marks progress as indeterminate, because the total number of
            // files is unknown while targets are still streaming.
            UpdateAndReport(
                new ScanStatus(jobId, ScanState.Running, -1, "Discovering files…",
                    0, 0, StartedAt: startedAt,
                    CompletedAt: null, ErrorMessage: null,
                    FilesUnscanned: 0, FilesSkipped: 0));

            // With no engines, no channel or workers are started, so filesScanned stays 0 and the
            // summary below reports Incomplete.
            if (_engines.Count > 0)
            {
                // Holds at most 32 paths, and a full channel makes the producer wait, so discovery
                // can run ahead of scanning by only 32 files. SingleWriter holds because only the
                // producer task writes.
                var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(32)
                {
                    SingleWriter = true,
                    SingleReader = false,
                    FullMode = BoundedChannelFullMode.Wait
                });

                Task producer = Task.Run(async () =>
                {
                    try
                    {
                        // Pausing is checked before each path is queued, so a paused scan also
                        // stops discovery once the current enumeration step returns.
                        await foreach (var path in _targetProvider.StreamTargetsAsync(request, ct).ConfigureAwait(false))
                        {
                            ct.ThrowIfCancellationRequested();
                            await WaitWhilePausedAsync(ct).ConfigureAwait(false);
                            ct.ThrowIfCancellationRequested();
                            // Throttles feeding rather than scanning; with the default 50 ms delay
                            // at most about 20 paths per second enter the channel.
                            if (_options.PerFileDelay > TimeSpan.Zero)
                            {
                                await Task.Delay(_options.PerFileDelay, ct).ConfigureAwait(false);
                            }
                            await channel.Writer.WriteAsync(path, ct).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Completing the writer in finally, on success, fault or cancellation
                        // alike, lets ReadAllAsync finish in every worker; without it the workers
                        // would wait forever.
                        channel.Writer.TryComplete();
                    }
                }, CancellationToken.None);

                // Exactly MaxScanConcurrency workers read the same channel, and each path goes to
                // one worker only.
                Task[] workers = new Task[MaxScanConcurrency];
                for (int w = 0; w < workers.Length; w++)
                {
                    workers[w] = Task.Run(async () =>
                    {
                        await foreach (var path in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                        {
                            ct.ThrowIfCancellationRequested();
                            // Checked after taking a path, so a worker that dequeues during a
                            // pause holds that path until resume or cancel.
                            await WaitWhilePausedAsync(ct).ConfigureAwait(false);

                            MergedVerdict verdict;
                            try
                            {
                                // Cancellation passes through to end the worker. Any other
                                // exception is turned into an Error verdict, so one bad file does
                                // not stop the worker or the scan.
                                verdict = await ProcessItemAsync(path, ct).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch
                            {
                                verdict = new MergedVerdict(EngineOutcome.Error, ThreatCategory.Unknown, null, 0, null);
                            }

                            // Every dequeued file counts as scanned. Threat, the skip outcomes and
                            // non-conclusive outcomes then go to exactly one of the three other
                            // counters, and conclusive non-threat outcomes go to none.
                            Interlocked.Increment(ref filesScanned);
                            if (verdict.Outcome == EngineOutcome.Threat)
                            {
                                Interlocked.Increment(ref threatsFound);
                            }
                            else if (verdict.Outcome is EngineOutcome.Skipped or EngineOutcome.CloudOffline)
                            {
                                Interlocked.Increment(ref filesSkipped);
                            }
                            else if (!VerdictMerge.IsConclusive(verdict.Outcome))
                            {
                                Interlocked.Increment(ref filesUnscanned);
                            }

                            var nowTicks = DateTime.UtcNow.Ticks;
                            var lastReport = Interlocked.Read(ref lastReportTicks);
                            // Reports at most once per 150 ms. Several workers may pass the time
                            // test together, but only the one whose CompareExchange swaps the old
                            // tick value reports. For example, with the last report at T, a file
                            // done at T+100 ms is silent and one done at T+150 ms reports.
                            if (nowTicks - lastReport >= TimeSpan.FromMilliseconds(150).Ticks &&
                                Interlocked.CompareExchange(ref lastReportTicks, nowTicks, lastReport) == lastReport)
                            {
                                UpdateAndReport(new ScanStatus(
                                    jobId, ScanState.Running, -1, path,
                                    Volatile.Read(ref filesScanned), Volatile.Read(ref threatsFound),
                                    StartedAt: startedAt,
                                    CompletedAt: null, ErrorMessage: null,
                                    FilesUnscanned: Volatile.Read(ref filesUnscanned),
                                    FilesSkipped: Volatile.Read(ref filesSkipped)));
                            }
                        }
                    }, CancellationToken.None);
                }

                Task producerTyped = producer;
                // Captures a producer fault as a value instead of throwing here, so the workers,
                // which drain the already completed channel, are still awaited before the fault is
                // raised.
                ConfiguredTaskAwaitable<Exception?> producerAwait = SafeAwaitAsync(producerTyped).ConfigureAwait(false);
                Exception? producerFault = await producerAwait;
                ConfiguredTaskAwaitable workersAwait = Task.WhenAll(workers).ConfigureAwait(false);
                await workersAwait;

                if (producerFault is not null)
                {
                    // Rethrown after the workers finish, so a cancellation fault reaches the
                    // cancellation handler and any other fault reaches the general handler.
                    throw producerFault;
                }
            }

            {
                bool noEngines = _engines.Count == 0;
                // Files that got a usable verdict. With 10 scanned, 1 unscanned and 2 skipped this
                // is 7, giving "Completed with skipped files".
                int verdictsObtained = filesScanned - filesUnscanned - filesSkipped;
                // The branches are checked in order. A job with no engines is Incomplete. Any
                // verdict at all gives Completed. Otherwise unscanned files give Incomplete
                // (engine unavailable), then skipped-only files give Incomplete (nothing
                // scannable). A run with zero files falls through to Completed.
                if (noEngines)
                {
                    // No engine ran at all — this is not a completed scan, so report it as Incomplete
                    // with a clear message, never the misleading green "Completed".
                    UpdateAndReport(new ScanStatus(
                        jobId, ScanState.Incomplete, 100,
                        "Scan incomplete",
                        filesScanned, threatsFound,
                        StartedAt: startedAt, CompletedAt: DateTimeOffset.UtcNow,
                        ErrorMessage: "No detection engine is available — scan incomplete, no conclusive result.",
                        FilesUnscanned: filesUnscanned, FilesSkipped: filesSkipped));
                }
                else if (verdictsObtained > 0)
                {
                    UpdateAndReport(new ScanStatus(
                        jobId, ScanState.Completed, 100,
                        filesSkipped > 0 ? "Completed with skipped files" : "Completed",
                        filesScanned, threatsFound,
                        StartedAt: startedAt, CompletedAt: DateTimeOffset.UtcNow,
                        ErrorMessage: filesSkipped > 0
                            ? "Scan completed. Some files could not be scanned because they were online-only, unavailable, or access was denied. Make the files available on this device and scan again."
                            : null,
                        FilesUnscanned: filesUnscanned, FilesSkipped: filesSkipped));
                }
                else if (filesUnscanned > 0)
                {
                    UpdateAndReport(new ScanStatus(
                        jobId, ScanState.Incomplete, 100,
                        "Scan incomplete",
                        filesScanned, threatsFound,
                        StartedAt: startedAt, CompletedAt: DateTimeOffset.UtcNow,
                        ErrorMessage: "The protection engine was unavailable — scan incomplete, no conclusive result.",
                        FilesUnscanned: filesUnscanned, FilesSkipped: filesSkipped));
                }
                else if (filesSkipped > 0)
                {
                    UpdateAndReport(new ScanStatus(
                        jobId, ScanState.Incomplete, 100,
                        "Scan incomplete — no files could be scanned",
                        filesScanned, threatsFound,
                        StartedAt: startedAt, CompletedAt: DateTimeOffset.UtcNow,
                        ErrorMessage: "No files could be scanned. Some files could not be scanned because they were online-only, unavailable, or access was denied. Make the files available on this device and scan again.",
                        FilesUnscanned: filesUnscanned, FilesSkipped: filesSkipped));
                }
                else
                {
                    UpdateAndReport(new ScanStatus(
                        jobId, ScanState.Completed, 100,
                        "Completed",
                        filesScanned, threatsFound,
                        StartedAt: startedAt, CompletedAt: DateTimeOffset.UtcNow,
                        ErrorMessage: null,
                        FilesUnscanned: filesUnscanned, FilesSkipped: filesSkipped));
                }
            }
        }
        catch (OperationCanceledException)
        {
            bool byUser;
            bool ownsStatus;
            // The job token is set by CancelScanAsync, by a newer StartScanAsync and by
            // DisposeAsync. ownsStatus is false once a newer job has replaced _status, and then
            // this job must not overwrite it.
            lock (_gate) { byUser = _cancelRequested || token.IsCancellationRequested; ownsStatus = _status.JobId == jobId; }
            // A cancellation of the job token (user cancel, a newer scan or dispose) is reported as
            // Cancelled; any other source is the linked CancelAfter, treated as the timeout.
            var state = byUser ? ScanState.Cancelled : ScanState.Failed;
            var err = byUser ? null : "Scan timed out.";
            if (ownsStatus)
            {
                UpdateAndReport(_status with
                {
                    State = state,
                    FilesScanned = filesScanned, ThreatsFound = threatsFound,
                    FilesUnscanned = filesUnscanned, FilesSkipped = filesSkipped,
                    CompletedAt = DateTimeOffset.UtcNow,
                    ErrorMessage = err
                });
            }
        }
        catch (Exception ex)
        {
            // Builds on the current _status and overwrites it with Failed and this run's counters.
            UpdateAndReport(_status with
            {
                State = ScanState.Failed,
                FilesScanned = filesScanned, ThreatsFound = threatsFound,
                FilesUnscanned = filesUnscanned, FilesSkipped = filesSkipped,
                CompletedAt = DateTimeOffset.UtcNow,
                ErrorMessage = ex.Message
            });
        }

        // Records only a terminal status that still belongs to this job, so a run superseded by a
        // newer job leaves no history entry.
        if (_history is not null)
        {
            ScanStatus finalStatus;
            lock (_gate)
            {
                finalStatus = _status;
            }
            if (finalStatus.JobId == jobId &&
                finalStatus.State is ScanState.Completed or ScanState.Cancelled or ScanState.Failed or ScanState.Incomplete)
            {
                _history.Record(new ScanRunRecord(
                    jobId,
                    request.Type,
                    finalStatus.State,
                    finalStatus.FilesScanned,
                    finalStatus.ThreatsFound,
                    startedAt,
                    finalStatus.CompletedAt ?? DateTimeOffset.UtcNow,
                    ""));
            }
        }
    }

    /// <summary>
    /// Scans one file outside any job, with the same exclusion, placeholder, merge and reporting
    /// rules as the workers, but without touching job status or counters.
    /// </summary>
    public Task<MergedVerdict> ScanItemAsync(string path, CancellationToken cancellationToken)
    {
        return ProcessItemAsync(path, cancellationToken);
    }

    /// <summary>
    /// Always reports exactly one ScanFileResult per call, unless an exception is thrown. Excluded
    /// files come back Clean and placeholders come back CloudOffline, and neither reaches the
    /// engines.
    /// </summary>
    private async Task<MergedVerdict> ProcessItemAsync(string path, CancellationToken ct)
    {
        // Exclusion is tested before the placeholder check, so an excluded online-only file is
        // reported as Clean rather than skipped.
        if (_exclusions is not null && IsExcludedByPolicy(path))
        {
            var excluded = new MergedVerdict(EngineOutcome.Clean, ThreatCategory.Unknown, null, 0, null);
            _resultSink.ReportFileScanned(new ScanFileResult(path, false, excluded.Category, excluded.ThreatName, excluded.Outcome));
            return excluded;
        }

        if (IsOnlineOnlyPlaceholder(path))
        {
            var skipped = new MergedVerdict(EngineOutcome.CloudOffline, ThreatCategory.Unknown, null, 0, null);
            _resultSink.ReportFileScanned(new ScanFileResult(
                path, false, ThreatCategory.Unknown, null, EngineOutcome.CloudOffline));
            return skipped;
        }

        // Fan out across the registered engines at per-file granularity; the registry supplies
        // the priorities used for the merge.
        var verdicts = await ScanWithEnginesAsync(path, ct).ConfigureAwait(false);
        // Merging uses the registry priorities; the lead engine id in the result falls back to
        // "unknown" in the records below when it is null.
        MergedVerdict merged = VerdictMerge.Merge(verdicts, _priorities);
        bool detected = merged.Outcome == EngineOutcome.Threat;
        _resultSink.ReportFileScanned(new ScanFileResult(
            path, detected, merged.Category, merged.ThreatName, merged.Outcome));

        if (detected)
        {
            var severity = SeverityMap.FromCategory(merged.Category);
            var record = new ThreatRecord(path, merged.Category, merged.ThreatName,
                merged.LeadEngineId ?? "unknown", severity, DateTimeOffset.UtcNow);
            // The threat sink and the handler run inside the gate, so a slow handler holds back
            // threat handling in every other worker, though not their scanning.
            await _threatGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _threatSink.ReportThreat(record);
                if (_threatHandler is not null)
                {
                    await _threatHandler.HandleThreatAsync(record, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _threatGate.Release();
            }
        }
        else if (merged.Outcome == EngineOutcome.CloudOnly)
        {
            // Surface for triage but never hand to the threat handler.
            _suspicionSink.ReportSuspicion(new SuspicionRecord(
                path, merged.Category, merged.ThreatName, merged.LeadEngineId ?? "unknown",
                merged.Confidence, DateTimeOffset.UtcNow));
        }

        return merged;
    }

    /// <summary>
    /// Path rules are checked first because they cost nothing; hashing reads the whole file and
    /// runs only when hash rules exist.
    /// </summary>
    private bool IsExcludedByPolicy(string path)
    {
        if (_exclusions!.IsExcludedPath(path))
        {
            return true;
        }

        // Online-only placeholders are never hashed, because reading one would require its data to
        // be recalled; they stay unexcluded unless a path rule matches.
        if (_exclusions.HasHashRules && !IsOnlineOnlyPlaceholder(path))
        {
            try
            {
                using var fs = File.OpenRead(path);
                // The file is hashed with SHA-256 and encoded as 64 uppercase hex characters for
                // the lookup.
                var hash = Convert.ToHexString(SHA256.HashData(fs));
                if (_exclusions.IsExcludedHash(hash))
                {
                    return true;
                }
            }
            catch
            {
                // Fail-secure: unreadable file → not hash-excluded → proceed with the scan.
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false when the attributes cannot be read, for example for a missing file, so that
    /// the file goes on to the engines.
    /// </summary>
    private static bool IsOnlineOnlyPlaceholder(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & (RecallOnOpen | RecallOnDataAccess)) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fans the file out across every registered engine concurrently (one task per engine over the
    /// same path), so the scan's throughput is max(engine), not sum(engines).
    /// </summary>
    private async Task<IReadOnlyList<EngineVerdict>> ScanWithEnginesAsync(string path, CancellationToken ct)
    {
        // Results come back in _engines order, matching the order of the tasks array.
        var tasks = new Task<EngineVerdict>[_engines.Count];
        for (int i = 0; i < _engines.Count; i++)
        {
            tasks[i] = ScanOneAsync(_engines[i], path, ct);
        }

        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns an engine failure into an Error verdict for that engine alone, so the other engines'
    /// verdicts still reach the merge.
    /// </summary>
    private static async Task<EngineVerdict> ScanOneAsync(IVerdictScanEngine engine, string path, CancellationToken ct)
    {
        try
        {
            return await engine.ScanForVerdictAsync(path, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new EngineVerdict(engine.Id, EngineOutcome.Error, ThreatCategory.Unknown, null, 0, null, ex.Message, 0L);
        }
    }

    /// <summary>
    /// Reports outside the lock so that reporter callbacks never run while _gate is held.
    /// </summary>
    private void UpdateAndReport(ScanStatus status)
    {
        lock (_gate)
        {
            _status = status;
        }

        _progressReporter.Report(status);
    }

    /// <summary>
    /// Acts only on the current job while it is Running or Paused; otherwise returns false.
    /// Completing the resume signal wakes paused tasks so they can observe the cancelled token.
    /// </summary>
    public Task<bool> CancelScanAsync(Guid jobId, CancellationToken cancellationToken)
    {
        bool canceled = false;
        lock (_gate)
        {
            if (_status.JobId == jobId &&
                (_status.State == ScanState.Running || _status.State == ScanState.Paused))
            {
                _cancelRequested = true;
                _paused = false;
                _resumeSignal?.TrySetResult(true);
                _cts?.Cancel();
                canceled = true;
            }
        }
        return Task.FromResult(canceled);
    }

    /// <summary>
    /// Returns the current snapshot, which always belongs to the most recently started job.
    /// </summary>
    public Task<ScanStatus> GetStatusAsync(Guid jobId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult(_status);
        }
    }

    /// <summary>
    /// Empty when no history store was supplied.
    /// </summary>
    public IReadOnlyList<ScanRunRecord> RecentRuns => _history?.List() ?? Array.Empty<ScanRunRecord>();

    /// <summary>
    /// Blocks while paused, then throws if cancellation arrived during the wait. The loop re-checks
    /// _paused after every wake, so a pause issued right after a resume holds the task again.
    /// </summary>
    private async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        while (true)
        {
            TaskCompletionSource<bool>? signal;
            ScanStatus pausedSnapshot;
            lock (_gate)
            {
                if (!_paused)
                {
                    break;
                }
                // Re-asserts Paused, because a worker finishing an in-flight file may have just
                // reported Running through UpdateAndReport.
                _status = _status with { State = ScanState.Paused };
                pausedSnapshot = _status;
                // Created lazily and shared. Asynchronous continuations keep waiters from running
                // inline inside ResumeAsync's or CancelScanAsync's lock when the signal is
                // completed.
                _resumeSignal ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                signal = _resumeSignal;
            }

            _progressReporter.Report(pausedSnapshot);
            // Cancellation or timeout also completes the shared signal, so no waiter stays blocked
            // after the token fires.
            using (ct.Register(static s => ((TaskCompletionSource<bool>)s!).TrySetResult(true), signal))
            {
                await signal.Task.ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Succeeds only for the current job while Running. The pause takes effect when each worker and
    /// the producer next check, so files already being scanned finish first.
    /// </summary>
    public Task<bool> PauseAsync(Guid jobId, CancellationToken cancellationToken)
    {
        ScanStatus snapshot;
        lock (_gate)
        {
            if (_status.JobId != jobId || _status.State != ScanState.Running)
            {
                return Task.FromResult(false);
            }

            _paused = true;
            // Clears any signal that earlier waiters already completed, so the next waiter creates
            // a fresh one instead of passing straight through.
            _resumeSignal = null;
            _status = _status with { State = ScanState.Paused };
            snapshot = _status;
        }

        _progressReporter.Report(snapshot);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Succeeds only for the current job while Paused; it clears the flag before completing the
    /// signal, so woken waiters see it unset and leave the loop.
    /// </summary>
    public Task<bool> ResumeAsync(Guid jobId, CancellationToken cancellationToken)
    {
        ScanStatus snapshot;
        lock (_gate)
        {
            if (_status.JobId != jobId || _status.State != ScanState.Paused)
            {
                return Task.FromResult(false);
            }

            _paused = false;
            _status = _status with { State = ScanState.Running };
            _resumeSignal?.TrySetResult(true);
            snapshot = _status;
        }

        _progressReporter.Report(snapshot);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Cancels the active job and waits for RunAsync to finish before disposing the token source,
    /// so the run never uses a disposed source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? run;
        lock (_gate)
        {
            _cts?.Cancel();
            run = _run;
        }

        if (run is not null)
        {
            try
            {
                var runTask = run;
                ConfiguredTaskAwaitable awaitable = runTask.ConfigureAwait(false);
                await awaitable;
            }
            catch
            {
                // Run loop already catches expected cancellation/failure states.
            }
        }

        _cts?.Dispose();
    }

    /// <summary>
    /// Returns the task's exception instead of throwing it, or null when the task succeeds;
    /// RunAsync uses it to delay the producer's fault until the workers are done.
    /// </summary>
    private static async Task<Exception?> SafeAwaitAsync(Task task)
    {
        try
        {
            var configured = task.ConfigureAwait(false);
            await configured;
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }
}
