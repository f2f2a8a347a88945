using System;
using System.Collections.Generic;
using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>Human-readable text for a watchdog restart-history item. Pure function of DTOs,
/// so it never blocks the UI thread.</summary>
public static class WatchdogHistoryFormatter
{
    // Summary/timestamp line: muted (informational).
    public const string TierMuted = "Muted";
    // A back-off has likely blocked re-protection; a failed restart means it is still down.
    public const string TierCaution = "Caution";
    /// <summary>
    /// Reserved for a restart that failed: the service is still down, so this is the strongest
    /// tier.
    /// </summary>
    public const string TierConcern = "Concern";
    // The recovery completed.
    public const string TierGood = "Good";

    /// <summary>
    /// Known actions map to fixed labels; an unrecognised action is shown verbatim, and a null item
    /// or action yields an empty string.
    /// </summary>
    public static string ActionLabel(WatchdogHistoryItemDto item) => item?.Action switch
    {
        "Restarted"           => "Service restarted",
        "BackOff"             => "Backed off (rate-limited)",
        "RestartFailed"       => "Restart failed",
        "Skipped"             => "Skipped (not auto-start)",
        "ServiceNotInstalled" => "Service not installed",
        "Indeterminate"       => "State indeterminate",
        null                  => string.Empty,
        _                     => item.Action,
    };

    /// <summary>
    /// Only Restarted, BackOff and RestartFailed get a coloured tier; every other action, and a
    /// null item, falls back to Muted.
    /// </summary>
    public static string Tier(WatchdogHistoryItemDto item) => item?.Action switch
    {
        "Restarted"     => TierGood,
        "BackOff"       => TierCaution,
        "RestartFailed" => TierConcern,
        _               => TierMuted,
    };

    /// <summary>
    /// Converts the UTC timestamp to the machine's local time zone before formatting.
    /// </summary>
    public static string TimeText(WatchdogHistoryItemDto item) =>
        item is null ? string.Empty : $"{item.TimestampUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}";

    public static string DetailText(WatchdogHistoryItemDto item) => item?.Detail ?? string.Empty;

    /// <summary>One-line summary for the status pane: count, restarts, back-offs and the last time. The
    /// list arrives newest-first, so element 0 is the most recent.</summary>
    public static string Summary(IReadOnlyList<WatchdogHistoryItemDto> items)
    {
        if (items is null || items.Count == 0)
            return "No watchdog activity recorded.";
        // Matching is ordinal and case-sensitive, so "restarted" would not be counted.
        int restarts = items.Count(i => string.Equals(i.Action, "Restarted", StringComparison.Ordinal));
        int backOffs = items.Count(i => string.Equals(i.Action, "BackOff", StringComparison.Ordinal));
        // Relies on newest-first ordering; if the list arrived oldest-first this would report the
        // earliest event as "last".
        var last = items[0].TimestampUtc.LocalDateTime;
        return $"{items.Count} event(s) · {restarts} restart(s) · {backOffs} back-off(s) · last: {last:yyyy-MM-dd HH:mm}";
    }
}
