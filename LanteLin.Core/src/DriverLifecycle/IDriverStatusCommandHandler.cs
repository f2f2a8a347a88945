/*
 * Declares one asynchronous query that turns a status request into a driver status response.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.DriverLifecycle;

/// <summary>Kernel driver lifecycle status.</summary>
public interface IDriverStatusCommandHandler
{
    Task<GetDriverStatusResponse> GetStatusAsync(GetDriverStatusRequest request, CancellationToken cancellationToken);
}
