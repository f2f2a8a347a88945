/*
 * Builds a remediation view from a list of asynchronous item sources and records Complete and
 * Ignore actions. GetAsync merges the sources, splits the items into open, ignored and completed
 * lists using the dismissed and snoozed sets from ActionStateStore and the completed log in
 * RemediationStateStore, then compares current items with the previously seen set to log vanished
 * items as resolved. Ignore writes to ActionStateStore, Complete writes to RemediationStateStore,
 * and both append to ActionHistoryStore. State lives in the stores rather than in the handler, so
 * a Complete or Ignore call affects the next GetAsync.
 */
using LanteLin.Contracts;
using LanteLin.Core.ActionCenter;

namespace LanteLin.Core.Remediation;

/// <summary>Remediation backend: aggregate (reuse the action aggregate) +
/// menu with Completed/Ignored + Complete/Ignore + source-side resolved detection
/// (shared across clients via the core state) + history.</summary>
public sealed class RemediationCommandHandler : IRemediationCommandHandler
{
    /// <summary>
    /// Each source is awaited once per aggregation, in list order, and that order decides which
    /// copy of a duplicate id survives.
    /// </summary>
    private readonly IReadOnlyList<Func<CancellationToken, Task<IReadOnlyList<ActionItemDto>>>> _sources;
    private readonly ActionStateStore _actionState;
    private readonly ActionHistoryStore _history;
    private readonly RemediationStateStore _state;
    private readonly Func<DateTimeOffset> _nowUtc;

    public RemediationCommandHandler(
        IReadOnlyList<Func<CancellationToken, Task<IReadOnlyList<ActionItemDto>>>> sources,
        ActionStateStore actionState, ActionHistoryStore history, RemediationStateStore state,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));
        _actionState = actionState ?? throw new ArgumentNullException(nameof(actionState));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        // With no clock passed, the system UTC clock is used for snooze expiry and for all entry
        // and history timestamps.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    private async Task<IReadOnlyList<ActionItemDto>> AggregateAsync(CancellationToken ct)
        => (await AggregateWithStatusAsync(ct).ConfigureAwait(false)).Items;

    private async Task<(IReadOnlyList<ActionItemDto> Items, bool Complete)> AggregateWithStatusAsync(CancellationToken ct)
    {
        var all = new List<ActionItemDto>();
        var complete = true;
        foreach (var s in _sources)
        {
            // A source that throws adds nothing and the others still contribute; the read is then
            // marked incomplete.
            try { all.AddRange(await s(ct).ConfigureAwait(false)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { complete = false; /* skip a broken source */ }
        }
        // Deduplication by Id keeps the first occurrence: if sources A then B both report "x", A's
        // copy is kept. Complete is false if any source threw.
        return (all.GroupBy(i => i.Id).Select(g => g.First()).ToArray(), complete);
    }

    public async Task<GetRemediationCenterResponse> GetAsync(GetRemediationCenterRequest request, CancellationToken cancellationToken)
    {
        var (all, complete) = await AggregateWithStatusAsync(cancellationToken).ConfigureAwait(false);
        var (dismissed, snoozed) = _actionState.Read();
        var now = _nowUtc();
        // A snooze holds only while its end time is strictly later than now. Snoozed items appear
        // in none of the three lists.
        bool Snoozed(string id) => snoozed.TryGetValue(id, out var until) && until > now;
        var completedIds = _state.Completed().Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

        // An item is open only if it is not dismissed, not snoozed and not in the completed log,
        // and the list is ordered by priority score, highest first.
        var open = all
            .Where(i => !dismissed.Contains(i.Id) && !Snoozed(i.Id) && !completedIds.Contains(i.Id))
            .Select(i => new RemediationItemDto(i.Id, i.Source, i.Severity, RemediationPriority.Score(i.Severity, i.Source),
                i.Title, i.Detail, i.Recommendation, "Open"))
            .OrderByDescending(i => i.Priority)
            .ToList();

        // Only dismissed items that a source still reports are listed here. Dismissed items that
        // no longer appear drop out of every list.
        var ignored = all.Where(i => dismissed.Contains(i.Id))
            .Select(i => new RemediationItemDto(i.Id, i.Source, i.Severity, RemediationPriority.Score(i.Severity, i.Source),
                i.Title, i.Detail, i.Recommendation, "Ignored"))
            .ToList();

        // Source-side resolved detection (shared across clients): previously
        // seen items that no longer appear → completed("resolved") + history;
        // a manual Complete wins over this later.
        var currentIds = all.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var prev in _state.Seen())
        {
            // After an incomplete read, nothing is resolved, so a failing source cannot make its
            // items look fixed. For example, if seen is {a, b} and a complete read reports only
            // {a}, then b is logged as resolved.
            if (!complete || currentIds.Contains(prev.Id) || completedIds.Contains(prev.Id) || dismissed.Contains(prev.Id)) continue;
            // AddCompleted replaces any earlier entry with the same id, so resolving an id again
            // only refreshes its entry.
            _state.AddCompleted(new RemediationStateStore.CompletedEntry(prev.Id, prev.Title, prev.Source, prev.Severity, now, "resolved"));
            _history.Append(new ActionHistoryItemDto(now, "Resolved", prev.Id, $"No longer reported: {prev.Title}."));
        }
        // Only open items are remembered (plus, after an incomplete read, previously seen items not
        // reported now), so snoozed, dismissed and completed items are never auto-resolved on the next read.
        _state.ReplaceSeen(open.Select(o => new RemediationStateStore.SeenEntry(o.Id, o.Title, o.Source, o.Severity))
            .Concat(_state.Seen()
                .Where(p => !complete && !currentIds.Contains(p.Id) && !completedIds.Contains(p.Id) && !dismissed.Contains(p.Id)))
            .ToList());

        // The log is read after the resolve loop, so items resolved just now appear in this same
        // response, with priority 0 and a detail of the reason plus the time in "u" format.
        var completed = _state.Completed().Select(c => new RemediationItemDto(
            c.Id, c.Source, c.Severity, 0, c.Title, $"{c.Reason} @ {c.CompletedAtUtc:u}", "", "Completed")).ToList();

        // The final count covers open items only.
        return new GetRemediationCenterResponse(new RemediationCenterDto(open, completed, ignored, open.Count));
    }

    public async Task<CompleteRemediationResponse> CompleteAsync(CompleteRemediationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var all = await AggregateAsync(cancellationToken).ConfigureAwait(false);
        // The match is ordinal. If no source reports the id, the entry falls back to the id as
        // title, "(unknown)" as source and "Info" as severity.
        var item = all.FirstOrDefault(i => string.Equals(i.Id, request.ActionId, StringComparison.Ordinal));
        var now = _nowUtc();
        // The completed log excludes the id from open on later reads. Dismissed state is left
        // untouched.
        _state.AddCompleted(new RemediationStateStore.CompletedEntry(request.ActionId,
            item?.Title ?? request.ActionId, item?.Source ?? "(unknown)", item?.Severity ?? "Info", now, "completed"));
        _history.Append(new ActionHistoryItemDto(now, "Completed", request.ActionId, $"Marked done: {item?.Title ?? request.ActionId}."));
        // The response is true whenever no exception was thrown, including for ids that no source
        // reports.
        return new CompleteRemediationResponse(true);
    }

    public Task<IgnoreRemediationResponse> IgnoreAsync(IgnoreRemediationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A dismissed id moves from open to ignored on the next GetAsync and is skipped by
        // resolved detection.
        _actionState.Dismiss(request.ActionId);
        _history.Append(new ActionHistoryItemDto(_nowUtc(), "Ignored", request.ActionId, "Ignored by user."));
        return Task.FromResult(new IgnoreRemediationResponse(true));
    }
}
