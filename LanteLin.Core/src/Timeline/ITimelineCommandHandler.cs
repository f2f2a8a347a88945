/*
 * Declares the single asynchronous command that answers a security timeline request with its
 * response.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Timeline;

/// <summary>The merged, read-only security timeline.</summary>
public interface ITimelineCommandHandler
{
    Task<GetSecurityTimelineResponse> GetTimelineAsync(GetSecurityTimelineRequest request, CancellationToken cancellationToken);
}
