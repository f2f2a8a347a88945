using LanteLin.Contracts;
using LanteLin.Core.Hosting;
using LanteLin.Core.Settings;

namespace LanteLin.Core.Scanning.Scheduling;

/// <summary>
/// Decides <c>run now</c> vs <c>skip</c> for a calendar-based scheduled full/custom scan —
/// consulted by <see cref="ScheduledScanService"/> at each computed fire time. Kept as an interface so a
/// real idle probe can be dropped in without touching the scheduler loop itself.
/// </summary>
public interface IScheduledScanIdleGate
{
    /// <summary>Whether the system is currently idle enough to start a scheduled scan.</summary>
    bool IsSystemIdle();
}

/// <summary>
/// The default <see cref="IScheduledScanIdleGate"/> — always reports idle. A real system-idle probe will
/// implement <see cref="IScheduledScanIdleGate"/> itself without changing the scheduler loop.
/// </summary>
public sealed class AlwaysIdleScheduledScanGate : IScheduledScanIdleGate
{
    public static AlwaysIdleScheduledScanGate Instance { get; } = new();

    public bool IsSystemIdle() => true;
}

/// <summary>
/// Outcome of a single <see cref="ScheduledScanService.TriggerNowAsync"/> call (the scheduler loop's own
/// fire path, also callable directly for deterministic testing).
/// </summary>
public enum ScheduledScanResult
{
    /// <summary>A full/custom scan was started by this trigger.</summary>
    Started,
    /// <summary><see cref="ScheduledScanSettings.Enabled"/> was false — nothing was attempted.</summary>
    SkippedDisabled,
    /// <summary>A scan was already running when the trigger fired — logged as "skipped - scan already running".</summary>
    SkippedScanRunning,
    /// <summary><see cref="ScheduledScanSettings.RunOnlyWhenIdle"/> was set and the idle gate reported busy — logged as "skipped - waiting for idle".</summary>
    SkippedNotIdle,
    /// <summary>Reading the scan status or starting the scan failed — logged, never swallowed silently.</summary>
    Failed,
}

/// <summary>
/// Result of one <see cref="ScheduledScanService.TriggerNowAsync"/> call — <see cref="JobId"/> is only
/// meaningful when <see cref="Result"/> is <see cref="ScheduledScanResult.Started"/>.
/// </summary>
public sealed record ScheduledScanTrigger(ScheduledScanResult Result, Guid JobId, string? Message);

/// <summary>
/// 24/7 calendar scheduled full/custom scan, timed off the user's configured
/// <see cref="ScheduledScanSettings"/>. Computes the next due time via
/// <see cref="ScheduleCalculator.ComputeNextDue"/> (anchoring on the last fire, not on "now"), fires
/// <see cref="TriggerNowAsync"/> when it's reached, and waits out a started scan so the scheduler never
/// stacks a second scan on top. Never swallows a start failure: it always logs the specific reason —
/// skipped (disabled / already running / not idle) or failed.
/// </summary>
/// <remarks>
/// The constructor's <c>timeProvider</c>/<c>delay</c> seams exist so tests drive the schedule loop
/// deterministically (a controllable delay plus <see cref="TriggerNowAsync"/> called directly) without
/// real multi-hour waits.
/// </remarks>
public sealed class ScheduledScanService : IAsyncDisposable
{
    private readonly IScanOrchestrator _orchestrator;
    private readonly ScheduledScanSettings _settings;
    private readonly IServiceLog _log;
    private readonly IScheduledScanIdleGate _idleGate;
    private readonly TimeProvider _timeProvider;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _completionPollInterval;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <param name="orchestrator">Scan engine.</param>
    /// <param name="settings">Captured once at construction.</param>
    /// <param name="log">The host's service log; <see cref="NullServiceLog.Instance"/> when omitted.</param>
    /// <param name="idleGate">Idle probe; <see cref="AlwaysIdleScheduledScanGate.Instance"/> when omitted.</param>
    /// <param name="timeProvider">Clock-now source; <see cref="TimeProvider.System"/> when omitted.</param>
    /// <param name="delay">Scheduler-loop wait source; <see cref="Task.Delay(TimeSpan, CancellationToken)"/> when omitted. A test harness collecting every requested
    /// wait and releasing it on demand drives the loop deterministically without a real multi-hour sleep.</param>
    /// <param name="completionPollInterval">Status-poll cadence while a started scan runs — defaults to <b>2 seconds</b>.</param>
    public ScheduledScanService(
        IScanOrchestrator orchestrator,
        ScheduledScanSettings settings,
        IServiceLog? log = null,
        IScheduledScanIdleGate? idleGate = null,
        TimeProvider? timeProvider = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? completionPollInterval = null)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _log = log ?? NullServiceLog.Instance;
        _idleGate = idleGate ?? AlwaysIdleScheduledScanGate.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _delay = delay ?? ((ts, ct) => Task.Delay(ts, ct));
        _completionPollInterval = completionPollInterval ?? TimeSpan.FromSeconds(2);
    }

    private const string LogPrefix = $"[ScheduledScan]";

    /// <summary>
    /// Starts the 24/7 scheduler loop — a no-op (logged, not an error) when
    /// <see cref="ScheduledScanSettings.Enabled"/> is false.
    /// </summary>
    public void Start()
    {
        if (!_settings.Enabled)
        {
            _log.Info($"{LogPrefix} Disabled in settings; scheduler not started.");
            return;
        }

        // A second Start while the loop exists is ignored, so only one loop ever runs per
        // instance.
        if (_loop is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // CancellationToken.None lets the task always start; stopping goes through the token
        // passed into the loop.
        _loop = Task.Run(() => RunLoopAsync(token), CancellationToken.None);
        _log.Info($"{LogPrefix} Scheduler started ({_settings.Frequency} at {_settings.Hour:D2}:{_settings.Minute:D2}, {_settings.ScanType}).");
    }

    /// <summary>
    /// Signals the loop to stop and waits for it to wind down. Safe to call without ever having called
    /// <see cref="Start"/>.
    /// </summary>
    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop is not null)
        {
            try
            {
                // Waiting here keeps StopAsync from returning while a trigger or completion poll
                // is still running.
                await _loop.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The loop already logs its own failure; never throw out of StopAsync.
            }

            // Cleared so a later Start can create a new loop, although _cts still refers to the
            // cancelled source.
            _loop = null;
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        DateTimeOffset? lastFired = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = _timeProvider.GetUtcNow();
                // Anchoring on the last fire, not on now, means the loop never recomputes the slot
                // that just ran; on the first pass the anchor is now, so a slot already past is
                // not caught up.
                var anchor = lastFired ?? now;
                var nextDue = ScheduleCalculator.ComputeNextDue(_settings, anchor);
                if (nextDue is null)
                {
                    return;
                }

                // A negative wait happens when the due time passed while a scan ran or the machine
                // slept; clamping to zero fires at once instead of passing a negative delay.
                var wait = nextDue.Value - now;
                if (wait < TimeSpan.Zero)
                {
                    wait = TimeSpan.Zero;
                }

                await _delay(wait, ct).ConfigureAwait(false);
                // Checked in case the supplied delay returns normally instead of throwing when
                // cancelled.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Skips and failures are returned, not thrown, so the loop goes on to the next
                // slot either way.
                var trigger = await TriggerNowAsync(ct).ConfigureAwait(false);
                if (trigger.Result == ScheduledScanResult.Started)
                {
                    // Blocks the loop until the started job ends, so the next due time is computed
                    // only once this scan is no longer running.
                    await WaitForCompletionAsync(trigger.JobId, ct).ConfigureAwait(false);
                }

                // Taken after the scan finished, so a run that overran the next slot makes the
                // loop compute the slot after that, never a backlog of missed runs.
                lastFired = _timeProvider.GetUtcNow();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on StopAsync's cancellation path.
        }
        catch (Exception ex)
        {
            _log.Error($"{LogPrefix} Scheduler loop stopped unexpectedly.", ex);
            // Never rethrow out of the background task.
        }
    }

    /// <summary>
    /// Evaluates whether a scheduled scan may start now and, when allowed, starts one — never throws for an
    /// ordinary "blocked" outcome (disabled / already running / not idle); a status-read or start failure
    /// is logged and returned as <see cref="ScheduledScanResult.Failed"/>.
    /// </summary>
    public async Task<ScheduledScanTrigger> TriggerNowAsync(CancellationToken cancellationToken)
    {
        if (!_settings.Enabled)
        {
            _log.Info($"{LogPrefix} Skipped - disabled");
            return new ScheduledScanTrigger(ScheduledScanResult.SkippedDisabled, Guid.Empty, "disabled");
        }

        ScanStatus status;
        try
        {
            // Guid.Empty asks for the overall status rather than a specific job; any scan in
            // Scanning or Paused then counts as running.
            status = await _orchestrator.GetStatusAsync(Guid.Empty, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error($"{LogPrefix} Failed - could not read scan status", ex);
            return new ScheduledScanTrigger(ScheduledScanResult.Failed, Guid.Empty, ex.Message);
        }

        // Paused counts as running, so a paused manual scan also blocks the scheduled one.
        if (status.State is ScanState.Scanning or ScanState.Paused)
        {
            _log.Info($"{LogPrefix} Skipped - scan already running");
            return new ScheduledScanTrigger(ScheduledScanResult.SkippedScanRunning, Guid.Empty, "scan already running");
        }

        if (_settings.RunOnlyWhenIdle && !_idleGate.IsSystemIdle())
        {
            _log.Info($"{LogPrefix} Skipped - waiting for idle");
            return new ScheduledScanTrigger(ScheduledScanResult.SkippedNotIdle, Guid.Empty, "waiting for idle");
        }

        // CustomPath is passed only for Custom scans, so a stale path left in settings does not
        // reach a Full scan request.
        var customPath = _settings.ScanType == ScanType.Custom ? _settings.CustomPath : null;
        var request = new ScanRequest(_settings.ScanType, customPath);

        try
        {
            var jobId = await _orchestrator.StartScanAsync(request, cancellationToken).ConfigureAwait(false);
            _log.Info($"{LogPrefix} Started {_settings.ScanType} scan (job {jobId}).");
            return new ScheduledScanTrigger(ScheduledScanResult.Started, jobId, null);
        }
        catch (Exception ex)
        {
            _log.Error($"{LogPrefix} Failed - could not start scan", ex);
            return new ScheduledScanTrigger(ScheduledScanResult.Failed, Guid.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Polls <paramref name="jobId"/>'s status until it leaves <see cref="ScanState.Scanning"/>/<see cref="ScanState.Paused"/>
    /// (or <paramref name="cancellationToken"/> fires) — called by the loop right after a scan it just
    /// started, so the scheduler never stacks a second scan on top of a still-running one.
    /// </summary>
    public async Task WaitForCompletionAsync(Guid jobId, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            ScanStatus status;
            try
            {
                status = await _orchestrator.GetStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A status read failure ends the wait and is logged as a warning; the loop then
                // resumes scheduling instead of polling forever.
                _log.Warn($"{LogPrefix} Completed - status unavailable ({ex.Message}).");
                break;
            }

            if (status.State is not (ScanState.Scanning or ScanState.Paused))
            {
                _log.Info($"{LogPrefix} Completed - state {status.State}, {status.FilesScanned} file(s) scanned, {status.ThreatsFound} threat(s) found.");
                break;
            }

            try
            {
                await _delay(_completionPollInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the poll delay ends the wait quietly; the caller's loop checks
                // the token itself.
                break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Disposed only after StopAsync has awaited the loop, so the loop never sees a disposed
        // token source.
        _cts?.Dispose();
    }
}
