/*
 * Contract for dark-web commands: a status query and an on-demand breach check, each asynchronous
 * and cancellable.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

public interface IDarkWebCommandHandler
{
    Task<GetDarkWebStatusResponse> GetStatusAsync(GetDarkWebStatusRequest request, CancellationToken cancellationToken);
    Task<CheckBreachResponse> CheckBreachAsync(CheckBreachRequest request, CancellationToken cancellationToken);
}
