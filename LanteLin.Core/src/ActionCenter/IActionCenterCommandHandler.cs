/*
 * Declares the six Action Center operations that ActionCenterCommandHandler implements: reading
 * the merged item list, getting and setting notification rules, dismissing or snoozing one item,
 * and reading the history. Each takes its own request record and a cancellation token and returns
 * its matching response.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.ActionCenter;

/// <summary>The Action Center command surface.</summary>
public interface IActionCenterCommandHandler
{
    Task<GetActionCenterResponse> GetActionCenterAsync(GetActionCenterRequest request, CancellationToken cancellationToken);
    Task<GetNotificationRulesResponse> GetRulesAsync(GetNotificationRulesRequest request, CancellationToken cancellationToken);
    Task<SetNotificationRulesResponse> SetRulesAsync(SetNotificationRulesRequest request, CancellationToken cancellationToken);
    Task<DismissActionResponse> DismissAsync(DismissActionRequest request, CancellationToken cancellationToken);
    Task<SnoozeActionResponse> SnoozeAsync(SnoozeActionRequest request, CancellationToken cancellationToken);
    Task<GetActionHistoryResponse> GetHistoryAsync(GetActionHistoryRequest request, CancellationToken cancellationToken);
}
