using LanteLin.Contracts;
using LanteLin.Core.Settings;

namespace LanteLin.Core.Scanning.Scheduling;

/// <summary>
/// Computes the next occurrence of the calendar-based scheduled scan — a pure function
/// of the saved <see cref="ScheduledScanSettings"/> and an "after this instant" anchor, so the 24/7
/// scheduler can re-derive the next run after every trigger without carrying state
/// between iterations.
/// </summary>
/// <remarks>
/// All times here are <b>local</b> (the user's clock); the function returns whichever local time falls
/// on the requested cadence, expressed as a <see cref="DateTimeOffset"/> carrying its local UTC offset
/// — the caller (the scheduler loop) can subtract that from its own clock-now and either sleep that
/// much or fire right away if it's already past due.
/// </remarks>
public static class ScheduleCalculator
{
    /// <summary>
    /// The next instant, strictly after <paramref name="after"/>, that falls on the configured
    /// <see cref="ScheduledScanSettings.Frequency"/> at the configured <see cref="ScheduledScanSettings.Hour"/>
    /// / <see cref="ScheduledScanSettings.Minute"/>:<br/>
    /// <see cref="ScheduleFrequency.Daily"/> — today at H:M while that's still in the future, otherwise H:M
    /// tomorrow;<br/>
    /// <see cref="ScheduleFrequency.Weekly"/> — H:M on the next occurrence of
    /// <see cref="ScheduledScanSettings.DayOfWeek"/> (today counts only while H:M is still in the future);<br/>
    /// <see cref="ScheduleFrequency.Monthly"/> — H:M on the next occurrence of
    /// <see cref="ScheduledScanSettings.DayOfMonth"/> (this month's occurrence counts only while still in the
    /// future). A <see cref="ScheduledScanSettings.DayOfMonth"/> past a given month's length clamps to that
    /// month's last day (a 31 in February is treated as the 28th/29th, not skipped).<br/>
    /// Returns <see langword="null"/> when <see cref="ScheduledScanSettings.Enabled"/> is <see langword="false"/>.
    /// </summary>
    /// <remarks>
    /// Hour/Minute/DayOfMonth are clamped to their valid ranges before use.
    /// </remarks>
    public static DateTimeOffset? ComputeNextDue(ScheduledScanSettings settings, DateTimeOffset after)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.Enabled)
        {
            return null;
        }

        var hour = Math.Clamp(settings.Hour, 0, 23);
        var minute = Math.Clamp(settings.Minute, 0, 59);
        // Converting to local first means Date and the H:M comparison use the user's wall clock,
        // not UTC.
        var localAfter = after.ToLocalTime();

        return settings.Frequency switch
        {
            ScheduleFrequency.Weekly => NextWeekly(localAfter, hour, minute, settings.DayOfWeek),
            ScheduleFrequency.Monthly => NextMonthly(localAfter, hour, minute, settings.DayOfMonth),
            _ => NextDaily(localAfter, hour, minute),
        };
    }

    private static DateTimeOffset NextDaily(DateTimeOffset localAfter, int hour, int minute)
    {
        var candidate = AtTime(localAfter.Date, hour, minute);
        // Uses <= so an anchor exactly at H:M moves to tomorrow, keeping the result strictly after
        // the anchor and stopping the scheduler refiring the same slot.
        return new DateTimeOffset(candidate <= localAfter.DateTime ? candidate.AddDays(1) : candidate);
    }

    private static DateTimeOffset NextWeekly(DateTimeOffset localAfter, int hour, int minute, DayOfWeek dayOfWeek)
    {
        // Eight days (0 to 7) cover the case where today is the target day but H:M has passed, so
        // the same weekday next week is still found.
        for (var offset = 0; offset <= 7; offset++)
        {
            var day = localAfter.Date.AddDays(offset);
            if (day.DayOfWeek != dayOfWeek)
            {
                continue;
            }

            var candidate = AtTime(day, hour, minute);
            if (candidate > localAfter.DateTime)
            {
                return new DateTimeOffset(candidate);
            }
        }

        // Reached only if the loop found nothing, which the eight-day range should not allow; it
        // returns a time seven days out rather than throwing.
        return new DateTimeOffset(AtTime(localAfter.Date.AddDays(7), hour, minute));
    }

    private static DateTimeOffset NextMonthly(DateTimeOffset localAfter, int hour, int minute, int dayOfMonth)
    {
        // Values outside 1 to 31 are pulled into range, so 0 acts as 1 and 40 acts as 31.
        var clampedDay = Math.Clamp(dayOfMonth, 1, 31);
        var firstOfMonth = new DateTime(localAfter.Year, localAfter.Month, 1, 0, 0, 0, DateTimeKind.Local);

        // The day is clamped to each month's length, so the loop always returns inside these 13 months.
        for (var monthOffset = 0; monthOffset < 13; monthOffset++)
        {
            var month = firstOfMonth.AddMonths(monthOffset);
            // Clamping per month means DayOfMonth 31 runs on 30 April and 28 or 29 February
            // instead of skipping those months.
            var day = Math.Min(clampedDay, DateTime.DaysInMonth(month.Year, month.Month));
            // An hour and minute in a local time zone gap or overlap are taken as written; the
            // offset comes from new DateTimeOffset on a Local-kind value.
            var candidate = AtTime(new DateTime(month.Year, month.Month, day, 0, 0, 0, DateTimeKind.Local), hour, minute);
            if (candidate > localAfter.DateTime)
            {
                return new DateTimeOffset(candidate);
            }
        }

        // Fallback for the case where no month in the 13-month loop qualifies; it takes next
        // month's clamped day.
        var fallbackMonth = firstOfMonth.AddMonths(1);
        var fallbackDay = Math.Min(clampedDay, DateTime.DaysInMonth(fallbackMonth.Year, fallbackMonth.Month));
        return new DateTimeOffset(AtTime(
            new DateTime(fallbackMonth.Year, fallbackMonth.Month, fallbackDay, 0, 0, 0, DateTimeKind.Local),
            hour,
            minute));
    }

    private static DateTime AtTime(DateTime date, int hour, int minute) =>
        new(date.Year, date.Month, date.Day, hour, minute, 0, DateTimeKind.Local);
}
