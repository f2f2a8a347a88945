/*
 * Runs a background loop that, once per interval (15 minutes by default), walks the task store,
 * runs each due non-read-only, non-scan task through the executor, and records Success or Failed.
 * A report schedule built from the task's enabled flag, frequency and hour decides whether a task
 * is due. Start begins the loop; DisposeAsync cancels it, waits for it and then disposes the token
 * source.
 */
using LanteLin.Contracts;
using LanteLin.Core.Reports;

namespace LanteLin.Core.Scheduling2;

public sealed class UnifiedSchedulerService : IAsyncDisposable {
    readonly ScheduledTaskStore _store;
    readonly IScheduledTaskExecutor _executor;
    readonly TimeSpan _interval;
    readonly Func<DateTimeOffset> _nowUtc;
    readonly CancellationTokenSource _cts = new CancellationTokenSource();
    Task? _loop;
    public UnifiedSchedulerService(ScheduledTaskStore store, IScheduledTaskExecutor executor, TimeSpan? interval = null, Func<DateTimeOffset>? nowUtc = null) {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _interval = interval ?? TimeSpan.FromMinutes(15);
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }
    public void Start() {
        if (_loop == null) _loop = Task.Run(() => RunAsync(_cts.Token));
    }
    async Task RunAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // A failing tick is swallowed so it never stops the loop; a task that throws is
            // recorded as Failed inside the tick.
            try { await TickAsync(ct).ConfigureAwait(false); } catch { }
            // Task.Delay throws when the token is cancelled, and that exception ends the loop.
            try { await Task.Delay(_interval, ct).ConfigureAwait(false); } catch { break; }
        }
    }
    async Task TickAsync(CancellationToken ct) {
        var now = _nowUtc();
        foreach (var task in _store.All()) {
            // Read-only tasks are only listed here; they are executed elsewhere.
            if (task.ReadOnly) continue;
            if (task.Type == ScheduledTaskType.Scan) continue;
            var sched = new ReportScheduleDto(task.Enabled, task.Frequency, ReportKind.Summary, ReportFormat.Json, task.Hour);
            if (ReportSchedulePolicy.IsDue(sched, now, task.LastRunUtc)) {
                bool ok;
                // Shutdown cancellation propagates with no status write; any other exception,
                // including a cancellation not caused by ct, counts as a failure.
                try { (ok, _) = await _executor.RunAsync(task, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { ok = false; }
                // now is captured once per tick, so every task run in one tick gets the same
                // timestamp, even if earlier runs took a while.
                _store.UpdateStatus(task.Id, now, ok ? "Success" : "Failed");
            }
        }
    }
    public async ValueTask DisposeAsync() {
        try { _cts.Cancel(); } catch { }
        // Awaiting the loop first means no tick still uses the token when the source is disposed.
        if (_loop != null) { try { await _loop.ConfigureAwait(false); } catch { } }
        _cts.Dispose();
    }
}
