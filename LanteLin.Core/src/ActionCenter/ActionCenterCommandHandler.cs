/*
 * Serves the Action Center. Each read pulls items from the injected source delegates, filters them
 * through the saved dismiss/snooze state and the minimum-severity rule, and returns them with a
 * count for each severity. Dismiss and snooze write to the state store and add a history entry,
 * which GetHistoryAsync reads back newest first. The handler keeps no item state of its own: every
 * call rereads the stores, so a dismissal shows on the next GetActionCenterAsync.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.ActionCenter;

/// <summary>
/// Merges the sources, applies the notification severity filter, hides dismissed ids and snoozed ones
/// still in the future, dedupes by id (first), sorts Critical→High→Medium→Low→Info. The per-source
/// <c>try/catch</c> is MANDATORY: one source's failure never fails the whole Action Center.
/// </summary>
public sealed class ActionCenterCommandHandler : IActionCenterCommandHandler
{
    /// <summary>
    /// Upper bound for GetHistoryAsync; the requested count is clamped into 1..MaxHistory.
    /// </summary>
    public const int MaxHistory = 500;
    private readonly IReadOnlyList<Func<CancellationToken, Task<IReadOnlyList<ActionItemDto>>>> _sources;
    private readonly NotificationRuleStore _rules;
    private readonly ActionStateStore _state;
    private readonly ActionHistoryStore _history;
    private readonly Func<DateTimeOffset> _nowUtc;

    public ActionCenterCommandHandler(
        IReadOnlyList<Func<CancellationToken, Task<IReadOnlyList<ActionItemDto>>>> sources,
        NotificationRuleStore rules, ActionStateStore state, ActionHistoryStore history,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        // A supplied clock replaces the system UTC clock. It stamps history entries, computes
        // snooze ends and decides whether a snooze has expired.
        _nowUtc = nowUtc ?? (static () => DateTimeOffset.UtcNow);
    }

    public async Task<GetActionCenterResponse> GetActionCenterAsync(GetActionCenterRequest request, CancellationToken cancellationToken)
    {
        var all = new List<ActionItemDto>();
        foreach (var source in _sources)
        {
            // Sources are awaited one after another in list order, and that order decides which
            // duplicate survives the dedupe. The bare catch also swallows
            // OperationCanceledException, so a cancelled token does not stop the loop.
            try { all.AddRange(await source(cancellationToken).ConfigureAwait(false)); }
            catch { /* never fail the Action Center */ }
        }

        var (dismissed, snoozed) = _state.Read();
        var now = _nowUtc();
        var min = _rules.Get().MinSeverity;

        var visible = all
            .Where(i => !dismissed.Contains(i.Id))
            .Where(i => !(snoozed.TryGetValue(i.Id, out var until) && until > now))
            .Where(i => Severity.MeetsThreshold(i.Severity, min))
            .GroupBy(i => i.Id).Select(g => g.First())       // dedupe by id, first wins
            .OrderByDescending(i => Severity.Rank(i.Severity))
            .ToList();

        return new GetActionCenterResponse(new ActionCenterDto(
            visible,
            visible.Count(i => i.Severity == "Critical"),
            visible.Count(i => i.Severity == "High"),
            visible.Count(i => i.Severity == "Medium"),
            visible.Count(i => i.Severity == "Low"),
            visible.Count(i => i.Severity == "Info")));
    }

    public Task<GetNotificationRulesResponse> GetRulesAsync(GetNotificationRulesRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetNotificationRulesResponse(_rules.Get()));

    public Task<SetNotificationRulesResponse> SetRulesAsync(SetNotificationRulesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(new SetNotificationRulesResponse(true, _rules.Set(request.Rules)));
    }

    public Task<DismissActionResponse> DismissAsync(DismissActionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        _state.Dismiss(request.ActionId);
        _history.Append(new ActionHistoryItemDto(_nowUtc(), "Dismissed", request.ActionId, "Dismissed by user."));
        return Task.FromResult(new DismissActionResponse(true));
    }

    public Task<SnoozeActionResponse> SnoozeAsync(SnoozeActionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Hours are clamped to 1..720: 0 becomes 1 and 1000 becomes 720, so a snooze lasts at most
        // 30 days.
        var hours = Math.Clamp(request.Hours, 1, 720);
        var until = _nowUtc().AddHours(hours);
        _state.Snooze(request.ActionId, until);
        _history.Append(new ActionHistoryItemDto(_nowUtc(), "Snoozed", request.ActionId, $"Snoozed for {hours}h (until {until:u})."));
        return Task.FromResult(new SnoozeActionResponse(true));
    }

    public Task<GetActionHistoryResponse> GetHistoryAsync(GetActionHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A Max of 0 or less reads one entry; a Max of 10000 reads 500.
        return Task.FromResult(new GetActionHistoryResponse(_history.Read(Math.Clamp(request.Max, 1, MaxHistory))));
    }
}
