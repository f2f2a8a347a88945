/*
 * Declares the operator-facing network blocking commands, one method per action, each taking a
 * contracts request and a cancellation token. Adding a rule has its own response type. Removing a
 * rule, switching enforcement and clearing all share PreventionResultResponse, and status has its
 * own.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.NetworkPrevention;

/// <summary>Operator-approved network blocking: add/remove rules, switch enforcement, clear, status.</summary>
public interface INetworkPreventionCommandHandler
{
    Task<AddBlockRuleResponse> AddBlockRuleAsync(AddBlockRuleRequest request, CancellationToken cancellationToken);
    Task<PreventionResultResponse> RemoveBlockRuleAsync(RemoveBlockRuleRequest request, CancellationToken cancellationToken);
    Task<PreventionResultResponse> SetEnabledAsync(SetPreventionEnabledRequest request, CancellationToken cancellationToken);
    Task<PreventionResultResponse> ClearAllAsync(ClearAllBlocksRequest request, CancellationToken cancellationToken);
    Task<GetPreventionStatusResponse> GetStatusAsync(GetPreventionStatusRequest request, CancellationToken cancellationToken);
}
