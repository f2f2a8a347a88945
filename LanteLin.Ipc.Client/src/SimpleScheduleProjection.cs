using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// The next-scan line's ONLY schedule signal.
///
/// Three states, never two: reading the schedule FAILED must not read as "none" (an
/// unestablished fact is never invented as a missing one).
/// </summary>
public enum SimpleScheduleState
{
    /// <summary>No read has happened, the read failed, or the next run could not be
    /// established — the caller keeps showing unknown, never a fabricated "none".</summary>
    NotReadOrUnavailable,

    /// <summary>Read succeeded and the enabled protection task carries a NextRunUtc.</summary>
    NextRun,

    /// <summary>Read succeeded and the protection task is disabled — scheduled protection
    /// genuinely stopped. Only supplied when the observation actually succeeded.</summary>
    NoneScheduled,

    // The names the Simple protection view model reads.
    Scheduled = NextRun,
    Disabled = NoneScheduled,
}

/// <summary>
/// One reading of the next protection scan, or the honest absence of one.
/// </summary>
public readonly record struct SimpleSchedule(SimpleScheduleState State, DateTimeOffset? NextRunUtc)
{
    /// <summary>The value before any read — never invented.</summary>
    public static SimpleSchedule Unread { get; } = new(SimpleScheduleState.NotReadOrUnavailable, null);
}

/// <summary>
/// The SCHEDULE side of the simple panel's next-scan line: the scheduler read
/// (<c>ISchedulerClient</c>), whose DTO carries the protection task's NextRunUtc.
///
/// A read failure is <see cref="SimpleScheduleState.NotReadOrUnavailable"/>, distinct from a
/// successful read finding scheduling stopped — they render differently and must not be conflated.
/// </summary>
public sealed class SimpleScheduleProjection
{
    private readonly ISchedulerClient _scheduler;

    /// <summary>The most recent reading, set by <see cref="ObserveAsync"/>. A read failure
    /// keeps <see cref="SimpleSchedule.Unread"/>: a failed read stays unknown, never a
    /// fabricated "none".</summary>
    public SimpleSchedule Current { get; private set; } = SimpleSchedule.Unread;

    public SimpleScheduleProjection(ISchedulerClient scheduler)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
    }

    /// <summary>
    /// Reads the protection task's <c>NextRunUtc</c> once, stores it on
    /// <see cref="Current"/>, and returns it.
    /// </summary>
    public async Task<SimpleSchedule> ObserveAsync(CancellationToken cancellationToken = new())
    {
        try
        {
            var response = await _scheduler.GetScheduledTasksAsync(cancellationToken).ConfigureAwait(false);
            Current = Project(response.Tasks);
        }
        catch
        {
            // Resets to Unread instead of keeping the last good reading, so a failed read never
            // keeps a stale next run on display.
            Current = SimpleSchedule.Unread;
        }
        return Current;
    }

    /// <summary>PURE projection of a successful read (public so a test can project a task list
    /// without any IPC call).</summary>
    public static SimpleSchedule Project(IReadOnlyList<ScheduledTaskDto> tasks)
    {
        // A null list and a missing protection task both stay unknown, never NoneScheduled; only a
        // task that is present and disabled proves scheduling stopped.
        if (tasks == null) return SimpleSchedule.Unread;

        var protection = tasks.FirstOrDefault(t => t.Type == ScheduledTaskType.Scan);
        if (protection == null) return SimpleSchedule.Unread;

        if (protection.Enabled && protection.NextRunUtc is { } next)
            return new SimpleSchedule(SimpleScheduleState.NextRun, next);

        // An enabled task with no NextRunUtc is not yet established, so it stays Unread instead of
        // NoneScheduled.
        return protection.Enabled
            ? SimpleSchedule.Unread
            : new SimpleSchedule(SimpleScheduleState.NoneScheduled, null);
    }
}
