/*
 * Answers a driver status request by wrapping the lifecycle's current status in a one-element
 * response; the request and token are not read, and the returned task is already complete.
 */
using LanteLin.Contracts;
using LanteLin.Core.DriverLifecycle;

namespace LanteLin.Service.Drivers;

/// <summary>Answers GetDriverStatus with the lifecycle's committed status (one supervised driver).</summary>
public sealed class DriverStatusCommandHandler : IDriverStatusCommandHandler
{
    private readonly KernelDriverLifecycle _lifecycle;

    public DriverStatusCommandHandler(KernelDriverLifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public Task<GetDriverStatusResponse> GetStatusAsync(GetDriverStatusRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetDriverStatusResponse(new[] { _lifecycle.GetStatus() }));
}
