namespace LanteLin.Service.Ipc;

/// <summary>The service's local control channel: started with the service and stopped with it.</summary>
public interface IScanControlHost
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
