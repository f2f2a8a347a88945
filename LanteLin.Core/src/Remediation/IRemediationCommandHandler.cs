/*
 * Declares the three remediation-centre commands: reading the list, marking an item completed and
 * marking it ignored. Each takes a request and a cancellation token.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Remediation;

/// <summary>The prioritised remediation centre with completed and ignored tracking.</summary>
public interface IRemediationCommandHandler
{
    Task<GetRemediationCenterResponse> GetAsync(GetRemediationCenterRequest request, CancellationToken cancellationToken);
    Task<CompleteRemediationResponse> CompleteAsync(CompleteRemediationRequest request, CancellationToken cancellationToken);
    Task<IgnoreRemediationResponse> IgnoreAsync(IgnoreRemediationRequest request, CancellationToken cancellationToken);
}
