/*
 * Checks ScheduleCalculator's next-due time for daily, weekly and monthly settings against
 * local-time anchors. Results are compared by their DateTime part, so only the wall-clock time is
 * checked, not the offset.
 */
using LanteLin.Contracts;
using LanteLin.Core.Scanning.Scheduling;
using LanteLin.Core.Settings;

namespace LanteLin.Tests.Core.Scanning;

public sealed class ScheduleCalculatorTests
{
    /// <summary>
    /// Builds a local wall-clock time, which picks up the machine's offset for that date.
    /// </summary>
    private static DateTimeOffset Local(int month, int day, int hour, int minute) =>
        new(new DateTime(2026, month, day, hour, minute, 0, DateTimeKind.Local));

    [Fact]
    public void Next_run_is_strictly_after_the_anchor_on_each_cadence()
    {
        var daily = new ScheduledScanSettings { Enabled = true, Frequency = ScheduleFrequency.Daily, Hour = 9, Minute = 0 };
        // Tuesday 10 February 2026, exactly at the slot: the slot moves to the next day.
        Assert.Equal(Local(2, 11, 9, 0).DateTime, ScheduleCalculator.ComputeNextDue(daily, Local(2, 10, 9, 0))!.Value.DateTime);

        var weekly = daily with { Frequency = ScheduleFrequency.Weekly, DayOfWeek = DayOfWeek.Tuesday };
        // The anchor is one hour past the Tuesday slot, so the weekly run lands seven days later.
        Assert.Equal(Local(2, 17, 9, 0).DateTime, ScheduleCalculator.ComputeNextDue(weekly, Local(2, 10, 10, 0))!.Value.DateTime);

        // Day 31 runs on the last day of February rather than skipping the month.
        var monthly = daily with { Frequency = ScheduleFrequency.Monthly, DayOfMonth = 31 };
        Assert.Equal(Local(2, 28, 9, 0).DateTime, ScheduleCalculator.ComputeNextDue(monthly, Local(2, 10, 10, 0))!.Value.DateTime);

        // Disabled settings give no next time at all.
        Assert.Null(ScheduleCalculator.ComputeNextDue(daily with { Enabled = false }, Local(2, 10, 9, 0)));
    }
}
