using System.Linq;
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Configuration;

// Profile diff preview. Pure logic (no I/O) that renders a user-readable
// comparison and owns the schema-version constant.
public static class ConfigurationDiffer
{
    /// <summary>
    /// The schema version of configuration profiles.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    // Human-readable change lines between the current profile and another.
    public static IReadOnlyList<string> Diff(ConfigurationProfileDto current, ConfigurationProfileDto other)
    {
        var lines = new List<string>();

        // Settings: compare by JSON to catch any setting change without having
        // to enumerate every field by hand (the two DTOs share one shape).
        if (JsonSerializer.Serialize(current.Settings) != JsonSerializer.Serialize(other.Settings))
            lines.Add("Settings: changed");

        DiffList("Allowlist", current.WebAllowlist, other.WebAllowlist, lines);

        if (current.UsbPolicy.Mode != other.UsbPolicy.Mode || current.UsbPolicy.ScanOnInsert != other.UsbPolicy.ScanOnInsert)
            lines.Add($"USB policy: {current.UsbPolicy.Mode}/{current.UsbPolicy.ScanOnInsert} → {other.UsbPolicy.Mode}/{other.UsbPolicy.ScanOnInsert}");

        if (current.NotificationRules.MinSeverity != other.NotificationRules.MinSeverity)
            lines.Add("Notification min severity: " + current.NotificationRules.MinSeverity + " → " + other.NotificationRules.MinSeverity);

        // Tasks and report packs are compared by title or name only, so an entry edited under the
        // same name is not reported.
        DiffList("Scheduled task",
            current.ScheduledTasks.Select(t => t.Title).ToList(),
            other.ScheduledTasks.Select(t => t.Title).ToList(),
            lines);
        DiffList("Report pack",
            current.ReportPacks.Select(p => p.Name).ToList(),
            other.ReportPacks.Select(p => p.Name).ToList(),
            lines);

        // An empty result is replaced by one line, so callers always receive at least one entry.
        if (lines.Count == 0) lines.Add("No differences.");
        return lines;
    }

    private static void DiffList(string label, IReadOnlyList<string> a, IReadOnlyList<string> b, List<string> into)
    {
        // Set comparison ignores case, order and duplicates: "A","a" against "a" reports nothing.
        var setA = new HashSet<string>(a, StringComparer.OrdinalIgnoreCase);
        var setB = new HashSet<string>(b, StringComparer.OrdinalIgnoreCase);
        // Added entries are listed before removed ones for each label.
        foreach (var x in setB.Except(setA)) into.Add($"{label} added: {x}");
        foreach (var x in setA.Except(setB)) into.Add($"{label} removed: {x}");
    }
}
