using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

// A friendly message for one quarantine event, as the tray turns it into a balloon.
public sealed record DetectionNotice(
    string Title,
    string Message,
    string Path,
    ThreatCategory Category,
    DateTimeOffset At)
{
    // The balloon shown when a file is found and sent to quarantine.
    public static DetectionNotice ForThreat(
        string path, ThreatCategory category, string threatName, DateTimeOffset at)
    {
        var name = string.IsNullOrWhiteSpace(threatName) ? "a threat" : threatName;
        return new DetectionNotice(
            Title: "Threat detected",
            Message: $"LanteLin found {name} in {FileName(path)}.",
            Path: path,
            Category: category,
            At: at);
    }

    // The follow-up balloon once the file has been quarantined.
    public static DetectionNotice ForQuarantine(string path) => new(
        Title: "Threat quarantined",
        Message: "The file was moved to quarantine.",
        Path: path,
        Category: ThreatCategory.None,
        At: default);

    private static string FileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "a file";
        try
        {
            var name = System.IO.Path.GetFileName(path);
            // A path ending in a separator gives an empty name, so the whole path is shown
            // instead.
            return string.IsNullOrEmpty(name) ? path : name;
        }
        catch
        {
            // If the path cannot be parsed, the raw path is shown rather than failing the notice.
            return path;
        }
    }
}

// Pure helpers for deciding which new quarantine items deserve a balloon.
public static class DetectionNotifications
{
    // New (not yet seen) quarantine items at or above a severity floor,
    // in the service's order (most recent first). Each is announced once.
    public static IReadOnlyList<DetectionNotice> ForNewQuarantine(
        IEnumerable<QuarantineItem> items,
        ISet<string> alreadyNotified,
        ThreatSeverity minSeverity)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(alreadyNotified);

        var notices = new List<DetectionNotice>();
        foreach (var item in items)
        {
            if (item is null) continue;
            // Add runs before the severity check, so an item below the floor is still recorded as
            // notified and stays silent even if the floor is lowered later.
            if (!alreadyNotified.Add(item.Id)) continue;              // already announced
            if ((int)item.Severity < (int)minSeverity) continue;      // below the floor

            // Falls back to the detection time when the item has no quarantine time yet.
            var at = item.QuarantinedAt ?? item.DetectedAt;
            notices.Add(DetectionNotice.ForThreat(
                item.OriginalPath, item.Category, item.ThreatName, at));
            // Only items whose status is Quarantined get the second balloon, so a quarantined item
            // yields two notices in a row and any other yields one.
            if (item.Status == QuarantineStatus.Quarantined)
            {
                notices.Add(DetectionNotice.ForQuarantine(item.OriginalPath));
            }
        }
        return notices;
    }
}
