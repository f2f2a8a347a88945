using LanteLin.Contracts;

namespace LanteLin.Core.Timeline;

/// <summary>
/// The <c>GetSecurityTimelineAsync</c> command handler (REQ-SEC-TIMELINE-001). Fetches EVERY enabled
/// source's already-redacted (§2.38) read-back events (parsed fresh per call), unifies them, optionally
/// filters by category / severity, sorts the one unified sequence by own local-clock <c>Occurred</c>
/// (newest first, no cross-source merge/dedupe — REQ-SEC-TIMELINE-006), and caps the response. An
/// unavailable source contributes nothing (graceful empty-state AC — never empty the whole timeline on a
/// per-source failure). The cap is per-source pre-sort then global post-sort so one busy source (row CRUD
/// can rewrite its newest-first file) cannot flush the others out of the visible timeline.
/// </summary>
public sealed class TimelineCommandHandler : ITimelineCommandHandler
{
    /// <summary>Per-source pre-sort cap (uniform) — bounds each source's contribution before the merge.</summary>
    public const int PerSourceCap = 500;
    private readonly IReadOnlyList<Func<CancellationToken, Task<IReadOnlyList<TimelineEventDto>>>> _sources;

    public TimelineCommandHandler(IReadOnlyList<Func<CancellationToken, Task<IReadOnlyList<TimelineEventDto>>>> sources)
    {
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));
    }

    public async Task<GetSecurityTimelineResponse> GetTimelineAsync(GetSecurityTimelineRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Per-source cap BEFORE the merge (vk23 B#1) — a single busy source (high-churn USB/Action/Software
        // history files) can no longer monopolize the global cap and starve quiet sources out of the
        // (single, unfiltered) visible timeline. Each source keeps its most-recent PerSourceCap events.
        var all = new List<TimelineEventDto>();
        // Sources are awaited one after another in list order, so a slow source delays the whole
        // response.
        foreach (var src in _sources)
        {
            // The catch below has no filter, so it also swallows a cancellation. A cancelled
            // request then returns whatever was gathered instead of throwing.
            try
            {
                var events = await src(cancellationToken).ConfigureAwait(false);
                // Take keeps the first PerSourceCap items in the order the source returns them.
                // These are the "most recent" only if the source already yields newest first.
                all.AddRange(events.Count <= PerSourceCap ? events : events.Take(PerSourceCap));
            }
            catch { /* an unavailable/unreadable source contributes nothing (empty-state AC) */ }
        }

        // Category/severity filtering, the newest-first sort and the global Max cap all happen
        // here, after every source has been collected.
        var filtered = TimelineFilter.Apply(all, request.Category, request.MinSeverity, request.Max);
        // The count is that of the already-capped list, not the total before capping.
        return new GetSecurityTimelineResponse(filtered, filtered.Count);
    }
}
