/*
 * Serves the Tasks page by combining a scan-schedule mirror, supplied by a delegate, with the
 * tasks in a ScheduledTaskStore. Listing adds a computed NextRunUtc to runnable tasks. Saving
 * refuses read-only tasks, scan-type tasks and the mirror's id before writing. Running a task now
 * calls the IScheduledTaskExecutor and then stores the start time and a Success or Failed label.
 * The clock comes from an optional delegate that defaults to UtcNow, and it feeds both the
 * due-time calculation and the recorded run time.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Scheduling2;

/// <summary>The Tasks page commands: list, save, delete and run now.</summary>
public interface IUnifiedSchedulerHandler {
    Task<GetScheduledTasksResponse> GetTasksAsync(GetScheduledTasksRequest request, CancellationToken cancellationToken);
    Task<SaveScheduledTaskResponse> SaveTaskAsync(SaveScheduledTaskRequest request, CancellationToken cancellationToken);
    Task<DeleteScheduledTaskResponse> DeleteTaskAsync(DeleteScheduledTaskRequest request, CancellationToken cancellationToken);
    Task<RunScheduledTaskNowResponse> RunNowAsync(RunScheduledTaskNowRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Lists the read-only scan schedule mirrored from Settings first, then the saved tasks with their
/// next due time. Only saved, non-scan tasks can be edited or run; the mirror and scan tasks belong
/// to the scan scheduler.
/// </summary>
public sealed class UnifiedSchedulerHandler : IUnifiedSchedulerHandler {
    readonly ScheduledTaskStore _store;
    readonly IScheduledTaskExecutor _executor;
    readonly Func<ScheduledTaskDto> _scanMirror;
    readonly Func<DateTimeOffset> _nowUtc;

    public UnifiedSchedulerHandler(ScheduledTaskStore store, IScheduledTaskExecutor executor, Func<ScheduledTaskDto> scanMirror, Func<DateTimeOffset>? nowUtc = null) {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _scanMirror = scanMirror ?? throw new ArgumentNullException(nameof(scanMirror));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<GetScheduledTasksResponse> GetTasksAsync(GetScheduledTasksRequest request, CancellationToken cancellationToken) {
        var now = _nowUtc();
        var tasks = new List<ScheduledTaskDto> { _scanMirror() };
        // The mirror comes first. Stored tasks that are not runnable pass through unchanged,
        // keeping whatever NextRunUtc they already hold.
        tasks.AddRange(_store.All().Select(t => IsRunnable(t) ? t with { NextRunUtc = NextRun(t, now) } : t));
        return Task.FromResult(new GetScheduledTasksResponse(tasks));
    }

    public Task<SaveScheduledTaskResponse> SaveTaskAsync(SaveScheduledTaskRequest request, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Task is null) return Task.FromResult(new SaveScheduledTaskResponse(false, null, "No task given."));
        // The mirror's id is refused even on an otherwise runnable task, so a saved task cannot
        // take that id over.
        if (!IsRunnable(request.Task) || string.Equals(request.Task.Id, ScanScheduleMirror.TaskId, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new SaveScheduledTaskResponse(false, null, "Scan schedules are edited in Settings."));
        var saved = _store.Save(request.Task);
        // NextRun uses the record that Save returned, with its id assigned and its hour clamped.
        return Task.FromResult(new SaveScheduledTaskResponse(true, saved with { NextRunUtc = NextRun(saved, _nowUtc()) }, null));
    }

    public Task<DeleteScheduledTaskResponse> DeleteTaskAsync(DeleteScheduledTaskRequest request, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(new DeleteScheduledTaskResponse(_store.Delete(request.Id)));
    }

    public async Task<RunScheduledTaskNowResponse> RunNowAsync(RunScheduledTaskNowRequest request, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        var task = _store.Get(request.Id);
        if (task is null) return new RunScheduledTaskNowResponse(false, $"Task not found: {request.Id}");
        if (!IsRunnable(task)) return new RunScheduledTaskNowResponse(false, "This task is not run by the scheduler.");
        // Taken before the run, so LastRunUtc records the start time. If the executor throws, the
        // exception propagates and no status is stored.
        var now = _nowUtc();
        var (ok, error) = await _executor.RunAsync(task, cancellationToken).ConfigureAwait(false);
        _store.UpdateStatus(task.Id, now, ok ? "Success" : "Failed");
        // A failure without an error message gets generic text.
        return new RunScheduledTaskNowResponse(ok, ok ? null : error ?? "The task failed.");
    }

    /// <summary>
    /// Runnable means not read-only and not of Scan type.
    /// </summary>
    static bool IsRunnable(ScheduledTaskDto task) => !task.ReadOnly && task.Type != ScheduledTaskType.Scan;

    /// <summary>
    /// The first moment the scheduler loop would find the task due (see ReportSchedulePolicy.IsDue):
    /// once the period since the last run has passed, at or after the task's hour of day. Null when
    /// the task is disabled.
    /// </summary>
    public static DateTimeOffset? NextRun(ScheduledTaskDto task, DateTimeOffset now) {
        if (!task.Enabled) return null;
        DateTimeOffset start = now;
        if (task.LastRunUtc is { } lastUtc) {
            // Converts the last run to now's offset, so the day and month arithmetic below happens
            // in that offset.
            var last = lastUtc.ToOffset(now.Offset);
            // Weekly is exactly 7 days after the last run. Monthly is midnight on the 1st of the
            // month after the last run's month. Any other frequency is midnight after the last
            // run's date.
            DateTimeOffset earliest = task.Frequency switch {
                ScheduleFrequency.Weekly => last.AddDays(7),
                ScheduleFrequency.Monthly => new DateTimeOffset(last.Year, last.Month, 1, 0, 0, 0, now.Offset).AddMonths(1),
                _ => new DateTimeOffset(last.Date, now.Offset).AddDays(1),
            };
            // If the earliest time has already passed, the search starts from now.
            if (earliest > start) start = earliest;
        }
        int hour = Math.Clamp(task.Hour, 0, 23);
        // Example: a daily task at hour 9, last run at 14:00 on day D, now 18:00 on day D. The
        // earliest time is 00:00 on D+1; hour 0 is below 9, so the task is due at 09:00 on D+1. If
        // the start time is already at or past the task's hour (say 10:30), that start time is the
        // due time.
        var due = start.Hour >= hour ? start : new DateTimeOffset(start.Date.AddHours(hour), start.Offset);
        return due.ToUniversalTime();
    }
}
