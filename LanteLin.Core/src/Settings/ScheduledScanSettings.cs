using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>Scheduled scan configuration.</summary>
public sealed record ScheduledScanSettings
{
    /// <summary>
    /// Off by default, so no scan runs until a schedule is enabled.
    /// </summary>
    public bool Enabled { get; init; } = false;

    /// <summary>
    /// Weekly uses DayOfWeek and monthly uses DayOfMonth, so only the field for the chosen
    /// frequency matters; Hour and Minute apply to every frequency.
    /// </summary>
    public ScheduleFrequency Frequency { get; init; } = ScheduleFrequency.Daily;

    /// <summary>Hour of day (0-23) in local time when the scan should run.</summary>
    public int Hour { get; init; } = 2;

    /// <summary>Minute of hour (0-59) when the scan should run.</summary>
    public int Minute { get; init; } = 0;

    /// <summary>For weekly schedules: day of week when the scan should run.</summary>
    public DayOfWeek DayOfWeek { get; init; } = DayOfWeek.Sunday;

    /// <summary>For monthly schedules: day of month (1-31) when the scan should run. Defaults to 1 (first of the month).</summary>
    public int DayOfMonth { get; init; } = 1;

    /// <summary>Scan type to execute when the schedule fires.</summary>
    public ScanType ScanType { get; init; } = ScanType.Quick;

    /// <summary>Custom path to scan (used when ScanType is Custom).</summary>
    public string CustomPath { get; init; } = "";

    /// <summary>If true, run the scan only when the system is idle.</summary>
    public bool RunOnlyWhenIdle { get; init; } = false;
}
