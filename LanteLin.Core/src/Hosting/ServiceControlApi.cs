/*
 * Exposes status, start, stop and restart commands over an injected controller and translates its
 * internal status into the shared UI status type. Each command calls the controller, then maps the
 * resulting ServiceStatusInfo through ServiceStatusMapper.ToDto. Exceptions from the controller
 * come back as responses with Unknown state and the exception message as detail, so callers get a
 * response rather than an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanteLin.Contracts;

namespace LanteLin.Core.Hosting;

/// <summary>Maps the service layer's internal <see cref="ServiceStatusInfo"/> to the shared UI DTO.</summary>
public static class ServiceStatusMapper
{
    public static ServiceStatusDto ToDto(ServiceStatusInfo info)
    {
        // Any state not matched by the four named arms, including ServiceState.Unknown, maps to
        // ServiceStateDto.Unknown.
        var state = info.State switch
        {
            ServiceState.NotInstalled => ServiceStateDto.NotInstalled,
            ServiceState.Installed => ServiceStateDto.Installed,
            ServiceState.Stopped => ServiceStateDto.Stopped,
            ServiceState.Running => ServiceStateDto.Running,
            _ => ServiceStateDto.Unknown,
        };
        // The flags come from ServiceStatusInfo's computed properties; for example, Stopped yields
        // installed true and running false.
        return new ServiceStatusDto(state, info.Detail, info.IsInstalled, info.IsRunning);
    }
}

/// <summary>
/// The service layer's implementation of the shared control contract, backed by an
/// <see cref="IServiceController"/>.
/// </summary>
public sealed class ServiceControlCommandHandler : IServiceControlCommandHandler
{
    private readonly IServiceController _controller;

    public ServiceControlCommandHandler(IServiceController controller)
    {
        // A null controller is rejected here, so later calls can use _controller without null
        // checks.
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
    }

    public Task<GetServiceStatusResponse> GetStatusAsync(GetServiceStatusRequest request, CancellationToken cancellationToken)
    {
        try
        {
            return Task.FromResult(new GetServiceStatusResponse(ServiceStatusMapper.ToDto(_controller.GetStatus())));
        }
        catch (Exception ex)
        {
            // The with expression copies the NotInstalled template and replaces only State and
            // Detail, so its other members keep the template's values.
            return Task.FromResult(new GetServiceStatusResponse(
                ServiceStatusDto.NotInstalled with { State = ServiceStateDto.Unknown, Detail = ex.Message }));
        }
    }

    public Task<ServiceControlResponse> StartAsync(ServiceControlRequest request, CancellationToken cancellationToken) =>
        RunAsync(ct => _controller.StartAsync(ct), cancellationToken);

    public Task<ServiceControlResponse> StopAsync(ServiceControlRequest request, CancellationToken cancellationToken) =>
        RunAsync(ct => _controller.StopAsync(ct), cancellationToken);

    public Task<ServiceControlResponse> RestartAsync(ServiceControlRequest request, CancellationToken cancellationToken) =>
        RunAsync(ct => _controller.RestartAsync(ct), cancellationToken);

    /// <summary>
    /// Start, stop and restart share this wrapper; the caller's token is passed straight to the
    /// controller action.
    /// </summary>
    private async Task<ServiceControlResponse> RunAsync(
        Func<CancellationToken, Task<ServiceControlResult>> action,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await action(cancellationToken).ConfigureAwait(false);
            // Success and Error pass through unchanged, so a controller that reports failure
            // without throwing still yields a failed response carrying its status.
            return new ServiceControlResponse(result.Success, ServiceStatusMapper.ToDto(result.Status), result.Error);
        }
        catch (Exception ex)
        {
            // A control action throwing must not crash the caller — report it as a failed response.
            return new ServiceControlResponse(
                false,
                ServiceStatusDto.NotInstalled with { State = ServiceStateDto.Unknown, Detail = ex.Message },
                ex.Message);
        }
    }
}
