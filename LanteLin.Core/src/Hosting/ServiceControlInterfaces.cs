using System.Threading;
using System.Threading.Tasks;
using LanteLin.Contracts;

namespace LanteLin.Core.Hosting;

/// <summary>Reads and changes the state of the service (the SCM, or a fake).</summary>
public interface IServiceController
{
    ServiceStatusInfo GetStatus();
    Task<ServiceControlResult> StartAsync(CancellationToken cancellationToken);
    Task<ServiceControlResult> StopAsync(CancellationToken cancellationToken);
    Task<ServiceControlResult> RestartAsync(CancellationToken cancellationToken);
}

/// <summary>Supplies the current service status.</summary>
public interface IServiceStatusProvider
{
    ServiceStatusInfo GetStatus();
}

/// <summary>Service status and start/stop/restart commands of the control pipe.</summary>
public interface IServiceControlCommandHandler
{
    Task<GetServiceStatusResponse> GetStatusAsync(GetServiceStatusRequest request, CancellationToken cancellationToken);
    Task<ServiceControlResponse> StartAsync(ServiceControlRequest request, CancellationToken cancellationToken);
    Task<ServiceControlResponse> StopAsync(ServiceControlRequest request, CancellationToken cancellationToken);
    Task<ServiceControlResponse> RestartAsync(ServiceControlRequest request, CancellationToken cancellationToken);
}
