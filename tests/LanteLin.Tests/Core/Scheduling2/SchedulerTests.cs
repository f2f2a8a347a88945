/*
 * Tests the unified scheduler in three parts: the static NextRun rule, the command handler that
 * lists a mirrored scan-schedule entry ahead of saved tasks, and the background loop that runs due
 * tasks from a JSON store. Each component takes time from a fixed clock passed to it. The Executor
 * fake succeeds for every task except one titled Throws, which raises an IOException.
 */
using LanteLin.Contracts;
using LanteLin.Core.Scheduling2;
using LanteLin.Core.Settings;

namespace LanteLin.Tests.Core.Scheduling2;

public sealed class SchedulerTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The id starts empty, and the task returned by saving carries the id used afterwards; 6 is
    /// the hour that the expected times below fall on.
    /// </summary>
    private static ScheduledTaskDto NewTask(ScheduleFrequency frequency, DateTimeOffset? lastRun, bool enabled = true) =>
        new("", "Weekly report", ScheduledTaskType.Protection, "Security", frequency, 6, enabled, lastRun, "", null, false);

    [Theory]
    [InlineData(ScheduleFrequency.Daily, null, "2026-03-10T06:00:00Z")]
    [InlineData(ScheduleFrequency.Daily, "2026-03-10T06:05:00Z", "2026-03-11T06:00:00Z")]
    [InlineData(ScheduleFrequency.Weekly, "2026-03-05T07:00:00Z", "2026-03-12T07:00:00Z")]
    [InlineData(ScheduleFrequency.Monthly, "2026-03-01T06:00:00Z", "2026-04-01T06:00:00Z")]
    public void Next_run_follows_frequency_and_hour(ScheduleFrequency frequency, string? lastRun, string expected)
    {
        var now = DateTimeOffset.Parse("2026-03-10T04:00:00Z");
        DateTimeOffset? last = lastRun is null ? null : DateTimeOffset.Parse(lastRun);

        // With now at 04:00 UTC, a never-run daily task is due at 06:00 the same day, and one last
        // run at 06:05 is due at 06:00 the next day. The weekly case lands seven days after its
        // 07:00 run, and the monthly case one calendar month later. A disabled task gets null.
        Assert.Equal(DateTimeOffset.Parse(expected), UnifiedSchedulerHandler.NextRun(NewTask(frequency, last), now));
        Assert.Null(UnifiedSchedulerHandler.NextRun(NewTask(frequency, last, enabled: false), now));
    }

    [Fact]
    public async Task Saved_task_is_listed_after_the_scan_mirror_and_run_now_records_its_status()
    {
        var now = DateTimeOffset.Parse("2026-03-10T08:00:00Z");
        var store = new ScheduledTaskStore(Path.Combine(_dir.Path, "tasks.json"));
        // The mirror is built from default scan settings, and the executor fake reports success
        // for this task.
        var handler = new UnifiedSchedulerHandler(store, new Executor(),
            ScanScheduleMirror.Create(() => new ScheduledScanSettings()), () => now);

        SaveScheduledTaskResponse saved = await handler.SaveTaskAsync(new SaveScheduledTaskRequest(NewTask(ScheduleFrequency.Daily, null)), CancellationToken.None);
        RunScheduledTaskNowResponse ran = await handler.RunNowAsync(new RunScheduledTaskNowRequest(saved.Task!.Id), CancellationToken.None);
        IReadOnlyList<ScheduledTaskDto> tasks = (await handler.GetTasksAsync(new GetScheduledTasksRequest(), CancellationToken.None)).Tasks;

        Assert.True(ran.Success);
        // The mirrored scan entry is listed first, ahead of the saved task.
        Assert.Equal(ScanScheduleMirror.TaskId, tasks[0].Id);
        // Running now at 08:00 records Success and that run time, and the next run moves to 06:00
        // the following day.
        Assert.Equal(("Success", now, DateTimeOffset.Parse("2026-03-11T06:00:00Z")), (tasks[1].LastStatus, tasks[1].LastRunUtc!.Value, tasks[1].NextRunUtc!.Value));
        // Saving the mirrored entry back through the handler must be refused.
        Assert.False((await handler.SaveTaskAsync(new SaveScheduledTaskRequest(tasks[0]), CancellationToken.None)).Success);
    }

    [Fact]
    public async Task Scheduler_loop_runs_a_due_task_and_records_its_status()
    {
        var now = DateTimeOffset.Parse("2026-03-10T08:00:00Z");
        var store = new ScheduledTaskStore(Path.Combine(_dir.Path, "tasks.json"));
        var handler = new UnifiedSchedulerHandler(store, new Executor(),
            ScanScheduleMirror.Create(() => new ScheduledScanSettings()), () => now);
        string id = (await handler.SaveTaskAsync(new SaveScheduledTaskRequest(NewTask(ScheduleFrequency.Daily, null)), CancellationToken.None)).Task!.Id;

        // The loop is disposed when this block ends, so it has stopped before the final assertion
        // reads the store.
        await using (var loop = new UnifiedSchedulerService(store, new Executor(), TimeSpan.FromHours(1), () => now))
        {
            loop.Start();
            // Polls for up to about five seconds (100 tries of 50 ms) until the task shows a last
            // run time.
            for (var i = 0; i < 100 && store.Get(id)!.LastRunUtc is null; i++) await Task.Delay(50);
        }

        Assert.Equal(("Success", now), (store.Get(id)!.LastStatus, store.Get(id)!.LastRunUtc!.Value));
    }

    [Fact]
    public async Task Scheduler_loop_records_a_throwing_task_as_failed_and_still_runs_the_next_one()
    {
        var now = DateTimeOffset.Parse("2026-03-10T08:00:00Z");
        var store = new ScheduledTaskStore(Path.Combine(_dir.Path, "tasks.json"));
        // Both tasks are due; the executor throws for the one titled Throws.
        var throwing = store.Save(NewTask(ScheduleFrequency.Daily, null) with { Title = "Throws" });
        var next = store.Save(NewTask(ScheduleFrequency.Daily, null));

        await using (var loop = new UnifiedSchedulerService(store, new Executor(), TimeSpan.FromHours(1), () => now))
        {
            loop.Start();
            for (var i = 0; i < 100 && store.Get(next.Id)!.LastRunUtc is null; i++) await Task.Delay(50);
        }

        // The exception is recorded as Failed on that task, and the other task still records
        // Success.
        Assert.Equal(("Failed", "Success"), (store.Get(throwing.Id)!.LastStatus, store.Get(next.Id)!.LastStatus));
    }

    private sealed class Executor : IScheduledTaskExecutor
    {
        /// <summary>
        /// Throws synchronously instead of returning a faulted task, so the caller must catch
        /// exceptions from the call itself.
        /// </summary>
        public Task<(bool Success, string? Error)> RunAsync(ScheduledTaskDto task, CancellationToken cancellationToken) =>
            task.Title == "Throws" ? throw new IOException("disk full") : Task.FromResult<(bool, string?)>((true, null));
    }
}
