using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// Bounded, display-only wording for the Startup Protection panel.
/// Maps the read-only status DTO to short strings; it never derives a verdict or
/// recommended action.
/// </summary>
public static class StartupStatusFormatter
{
    private const string NotReadYet = "Last scan: not read yet";

    /// <summary>"12 autostart entries monitored": total autostart entries monitored.</summary>
    public static string Summary(StartupProtectionStatusDto status)
    {
        if (status is null) return "Startup status not read yet";
        // Example: 1 gives "1 autostart entry monitored"; 0 or 12 give "entries".
        return $"{status.TotalEntries} autostart entr{(status.TotalEntries == 1 ? "y" : "ies")} monitored";
    }

    /// <summary>" · "-joined per-source counts, e.g. "Run 1 · Services 8". Empty when none.</summary>
    public static string Counts(StartupProtectionStatusDto status)
    {
        if (status is null || status.CountsBySource.Count == 0) return string.Empty;
        return string.Join(" · ", status.CountsBySource.Select(c => $"{c.Source} {c.Count}"));
    }

    /// <summary>Local-time, second-precision last-scan line.</summary>
    public static string LastScan(StartupProtectionStatusDto status)
    {
        if (status is null) return NotReadYet;
        return status.LastScanUtc is { } utc
            ? $"Last scan: {utc.LocalDateTime:yyyy-MM-dd HH:mm:ss}"
            : "Last scan: never";
    }

    /// <summary>
    /// First-run / compare / recreate state of the trusted baseline. Empty when the
    /// state is missing or unrecognized.
    /// </summary>
    public static string BaselineState(StartupProtectionStatusDto status)
    {
        // This match is case-sensitive, but BaselineNeedsAttention ignores case, so "recreated"
        // raises attention with empty wording.
        return status?.BaselineState switch
        {
            "Established" => "Baseline established (first run).",
            "Compared" => "Compared against the trusted baseline.",
            "Recreated" => "Baseline was rebuilt after corruption. Review startup entries.",
            _ => string.Empty,
        };
    }

    /// <summary>True when the baseline was rebuilt and the operator must re-review.</summary>
    public static bool BaselineNeedsAttention(StartupProtectionStatusDto status) =>
        string.Equals(status?.BaselineState, "Recreated", StringComparison.OrdinalIgnoreCase);

    /// <summary>Live-monitoring state, or empty when the status was not read.</summary>
    public static string Monitoring(StartupProtectionStatusDto status)
    {
        if (status is null) return string.Empty;
        return status.MonitoringActive ? "Live monitoring: on" : "Live monitoring: off";
    }

    /// <summary>One audit line: local timestamp, action, entry count, and note.</summary>
    public static string AuditLine(StartupBaselineAuditRecordDto record)
    {
        if (record is null) return string.Empty;
        string note = string.IsNullOrWhiteSpace(record.Note) ? string.Empty : $" — {record.Note}";
        // Minute precision in local time, unlike LastScan, which shows seconds.
        return $"{record.TimestampUtc.LocalDateTime:yyyy-MM-dd HH:mm} · {record.Action} ({record.EntryCount}){note}";
    }

    /// <summary>"3 change(s): Added 1 · Removed 0 · Modified 2" style baseline-change summary,
    /// or "No changes since baseline." when there are none. Empty when the status was not
    /// read. Display-only: this never persists or recreates a baseline.</summary>
    public static string ChangesSummary(StartupProtectionStatusDto status)
    {
        if (status is null) return string.Empty;
        if (status.Changes.Count == 0) return "No changes since baseline.";
        int Count(string type) => status.Changes.Count(c =>
            string.Equals(c.ChangeType, type, StringComparison.OrdinalIgnoreCase));
        // Change types other than these three count toward the total only; example: 3 changes of
        // which 1 Added and 2 Renamed gives "3 change(s): Added 1 · Removed 0 · Modified 0".
        return $"{status.Changes.Count} change(s): Added {Count("Added")} · " +
               $"Removed {Count("Removed")} · Modified {Count("Modified")}";
    }
}
