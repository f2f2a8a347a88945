/*
 * Turns a list of recorded detections into a scan-intelligence summary: the total, the most
 * frequent threat names and directories, full category and engine breakdowns, and a per-day trend.
 * Compute is the entry point. Empty input short-circuits to empty lists plus a message; otherwise
 * each breakdown is built independently from the same list. Grouping ignores case, and blank
 * names, categories, engines and paths get fixed placeholder labels.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.ScanIntelligence;
public sealed record DetectionRecord(
    DateTimeOffset TimestampUtc,
    string ThreatName,
    string Category,
    string Path,
    string Engine);

public static class ScanIntelligenceCalculator
{
    /// <summary>
    /// Row cap for the threat and directory tables only; the category and engine breakdowns are
    /// never capped.
    /// </summary>
    public const int TopN = 10;
    public const int TrendDays = 14;
    public const string EngineNotRecorded = "(not recorded)";

    public static ScanIntelligenceDto Compute(IReadOnlyList<DetectionRecord> detections, DateTimeOffset nowUtc)
    {
        if (detections.Count == 0)
        {
            return new ScanIntelligenceDto(
                0,
                Array.Empty<ThreatCountDto>(),
                Array.Empty<ThreatCountDto>(),
                Array.Empty<ThreatCountDto>(),
                Array.Empty<ThreatCountDto>(),
                Array.Empty<TrendPointDto>(),
                "No detections recorded yet.");
        }

        IReadOnlyList<ThreatCountDto> topThreats = TopCounts(detections.Select(d =>
            string.IsNullOrWhiteSpace(d.ThreatName) ? "(unknown)" : d.ThreatName));
        IReadOnlyList<ThreatCountDto> topDirs = TopCounts(detections.Select(d => Dir(d.Path)));
        IReadOnlyList<ThreatCountDto> byCategory = AllCounts(detections.Select(d =>
            string.IsNullOrWhiteSpace(d.Category) ? "(uncategorized)" : d.Category));
        IReadOnlyList<ThreatCountDto> byEngine = AllCounts(detections.Select(d =>
            string.IsNullOrWhiteSpace(d.Engine) ? EngineNotRecorded : d.Engine));
        IReadOnlyList<TrendPointDto> trend = Trend(detections, nowUtc);

        // A null message marks that data exists, in contrast to the empty-input case above.
        return new ScanIntelligenceDto(detections.Count, topThreats, topDirs, byCategory, byEngine, trend, null);
    }

    /// <summary>
    /// Case-insensitive grouping keeps the first-seen spelling as the key, so 'Trojan.X' and
    /// 'trojan.x' count as one entry; ties on count are broken alphabetically, which keeps the
    /// output order stable.
    /// </summary>
    private static IReadOnlyList<ThreatCountDto> TopCounts(IEnumerable<string> keys) =>
        keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ThreatCountDto(g.Key, g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Take(TopN)
            .ToArray();

    // Unlike TopCounts (which caps for table display) this returns every key, ordered by count desc
    // then key — used for the category/engine breakdowns so nothing is silently truncated.
    private static IReadOnlyList<ThreatCountDto> AllCounts(IEnumerable<string> keys) =>
        keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ThreatCountDto(g.Key, g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static IReadOnlyList<TrendPointDto> Trend(IReadOnlyList<DetectionRecord> detections, DateTimeOffset nowUtc)
    {
        // Days are bucketed in the machine's local time zone, not UTC, so a detection can fall on
        // a different day than its UTC date.
        DateTime today = nowUtc.ToLocalTime().Date;
        Dictionary<DateTime, int> byDay = detections
            .GroupBy(d => d.TimestampUtc.ToLocalTime().Date)
            .ToDictionary(g => g.Key, g => g.Count());

        var points = new List<TrendPointDto>();
        // Oldest day first: i runs from 13 down to 0, giving 14 points ending today, with zero for
        // days that have no detections; detections outside the window are dropped.
        for (int i = TrendDays - 1; i >= 0; i--)
        {
            DateTime day = today.AddDays(-i);
            points.Add(new TrendPointDto(day.ToString("yyyy-MM-dd"), byDay.TryGetValue(day, out int count) ? count : 0));
        }
        return points;
    }

    private static string Dir(string path)
    {
        // Missing/whitespace path gets a stable label so it does not become a blank row in the
        // "Top directories" table.
        if (string.IsNullOrWhiteSpace(path))
            return "(unknown)";

        try
        {
            string? dir = System.IO.Path.GetDirectoryName(path);
            // When there is no parent directory, as for a bare file name, the path itself is used,
            // and any exception below also falls back to the raw path.
            return string.IsNullOrEmpty(dir) ? path : dir;
        }
        catch
        {
            return path;
        }
    }
}
