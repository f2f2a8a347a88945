using LanteLin.Contracts;

namespace LanteLin.Core.Operations;

/// <summary>The read-only operations overview of the admin console.</summary>
public interface IOperationsCommandHandler
{
    Task<GetOperationsOverviewResponse> GetOverviewAsync(GetOperationsOverviewRequest request, CancellationToken cancellationToken);
}
