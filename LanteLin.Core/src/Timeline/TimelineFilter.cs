using LanteLin.Contracts;
using LanteLin.Core.ActionCenter;

namespace LanteLin.Core.Timeline;

/// <summary>
/// Filters the merged timeline by category (case-insensitive) and minimum severity, sorts it newest
/// first and cuts it to the requested size.
/// </summary>
public static class TimelineFilter
{
    /// <summary>The largest page one request may return.</summary>
    public const int MaxEvents = 2000;

    public static IReadOnlyList<TimelineEventDto> Apply(IReadOnlyList<TimelineEventDto> events, string? category, string? minSeverity, int max)
    {
        IEnumerable<TimelineEventDto> query = events;
        if (!string.IsNullOrWhiteSpace(category))
        {
            query = query.Where(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(minSeverity))
        {
            query = query.Where(e => Severity.MeetsThreshold(e.Severity, minSeverity));
        }
        return query.OrderByDescending(e => e.TimestampUtc).Take(Math.Clamp(max, 1, MaxEvents)).ToList();
    }
}
