using System;
using System.Collections.Generic;
using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>Human-readable text for web-blocklist items. Pure function of DTOs, so it never
/// blocks the UI thread.</summary>
public static class WebProtectionFormatter
{
    // Summary/timestamp line: muted (informational).
    public const string TierMuted = "Muted";
    // A block/override worth attention; an allowlisted override only warns.
    public const string TierCaution = "Caution";
    /// <summary>
    /// Used for an outright block, which outranks a warning or an override.
    /// </summary>
    public const string TierConcern = "Concern";

    /// <summary>Verdict headline for the Check a link result, e.g. "Action: BLOCK (extension shows a
    /// warning page)".</summary>
    public static string ActionText(UrlAssessmentDto assessment) => assessment?.RecommendedAction switch
    {
        "Block" => "Action: BLOCK (extension shows a warning page)",
        "Warn"  => "Action: warn",
        "Allow" => "Action: allow",
        null    => string.Empty,
        var a   => "Action: " + a,
    };

    /// <summary>
    /// Tiers follow the recommended action only; Allow, null or any unknown action is Muted.
    /// </summary>
    public static string ActionTier(UrlAssessmentDto assessment) => assessment?.RecommendedAction switch
    {
        "Block" => TierConcern,
        "Warn"  => TierCaution,
        _       => TierMuted,
    };

    /// <summary>One-line summary of the allowlist.</summary>
    public static string AllowlistSummary(WebAllowlistDto allowlist)
    {
        // A null allowlist or null domain list counts as zero, so both produce the "No allowlisted
        // domains." text.
        int count = allowlist?.Domains?.Count ?? 0;
        // Pluralises only when count is not 1, e.g. 1 gives "1 allowlisted domain.", 3 gives "3
        // allowlisted domains.".
        return count > 0 ? $"{count} allowlisted domain{(count == 1 ? "" : "s")}." : "No allowlisted domains.";
    }

    /// <summary>
    /// Host and RiskLevel are interpolated as-is, so a null value leaves an empty slot rather than
    /// throwing.
    /// </summary>
    public static string HistoryLine(WebProtectionAuditItemDto r) =>
        r is null ? string.Empty
                  : $"{r.TimestampUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss} · {ActionLabel(r.Action)} · {r.Host} ({r.RiskLevel})";

    /// <summary>
    /// Both override kinds share Caution; only an actual block is Concern.
    /// </summary>
    public static string HistoryTier(WebProtectionAuditItemDto r) => r?.Action switch
    {
        "Blocked"           => TierConcern,
        "AllowlistOverride" => TierCaution,
        "Overridden"        => TierCaution,
        _                   => TierMuted,
    };

    /// <summary>
    /// An unknown action passes through unchanged and a null action becomes empty, so a line is
    /// always produced.
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        "Blocked"           => "Blocked",
        "AllowlistOverride" => "Allowlist override",
        "Overridden"        => "User proceeded anyway",
        _                   => action ?? string.Empty,
    };

    /// <summary>One-line summary for the Web Protection pane: count plus blocked, allowlisted and proceeded-anyway.</summary>
    public static string HistorySummary(IReadOnlyList<WebProtectionAuditItemDto> items)
    {
        // Counts use ordinal matching; actions outside the three known values count toward the
        // total but none of the breakdowns.
        if (items is null || items.Count == 0)
            return "No web-protection events recorded.";
        int blocked   = items.Count(i => string.Equals(i.Action, "Blocked", StringComparison.Ordinal));
        int allowlist = items.Count(i => string.Equals(i.Action, "AllowlistOverride", StringComparison.Ordinal));
        int overridden = items.Count(i => string.Equals(i.Action, "Overridden", StringComparison.Ordinal));
        return $"{items.Count} event(s) · {blocked} blocked · {allowlist} allowlist-override · {overridden} proceeded-anyway";
    }

    /// <summary>Status line for the extension channel.</summary>
    public static string HealthText(WebProtectionHealthDto health) => health?.State switch
    {
        "Connected" when health.LastContactUtc is { } t =>
            $"Browser extension: connected (last seen {t.LocalDateTime:HH:mm:ss})",
        "Connected" => "Browser extension: connected",
        "Stale" when health.LastContactUtc is { } t =>
            $"Browser extension: not seen recently (last {t.LocalDateTime:yyyy-MM-dd HH:mm})",
        "Stale" => "Browser extension: not seen recently",
        "NeverSeen" => "Browser extension: not detected this session",
        _           => "Browser extension: unknown",
    };

    /// <summary>True when the status pane should use a caution tone for the channel indicator.</summary>
    public static bool HealthNeedsAttention(WebProtectionHealthDto health) =>
        health?.State is "Stale" or "NeverSeen";
}
