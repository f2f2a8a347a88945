using LanteLin.Contracts;
using LanteLin.Core.Settings;

namespace LanteLin.Core.Scheduling2;

/// <summary>
/// Presents the saved <b>Scheduled scan (Settings)</b> as a read-only
/// <see cref="ScheduledTaskDto"/>.
///
/// <para><b>Executes nothing.</b> The task is marked read-only and its enabled
/// flag mirrors the settings purely for display.</para>
///
/// <para>The provider is re-invoked per call so the value always reflects the
/// latest saved schedule.</para>
/// </summary>
public static class ScanScheduleMirror {
    public const string TaskId = "t1a-scan";

    public static Func<ScheduledTaskDto> Create(Func<ScheduledScanSettings> currentScheduled) {
        ArgumentNullException.ThrowIfNull(currentScheduled);
        // The settings provider is called on every invocation of the returned function, not once
        // at creation.
        return () => Build(currentScheduled());
    }

    static ScheduledTaskDto Build(ScheduledScanSettings sched)
        => new ScheduledTaskDto(
            TaskId,
            "Scheduled scan (Settings)",
            ScheduledTaskType.Scan,
            sched.ScanType.ToString(),
            sched.Frequency,
            sched.Hour,
            Enabled: sched.Enabled,
            LastRunUtc: null,
            LastStatus: sched.Enabled ? "Scheduled" : "Disabled",
            NextRunUtc: null,
            ReadOnly: true);
}
