using System.Threading;
using System.Threading.Tasks;

namespace LanteLin.Core.Hosting;

/// <summary>Outcome of a control action: whether it applied, the resulting status, and any error.</summary>
public sealed record ServiceControlResult(bool Success, ServiceStatusInfo Status, string? Error);

/// <summary>
/// In-process fake controller that records and applies the requested action instead of touching
/// the real SCM.
/// </summary>
public sealed class FakeServiceController : IServiceController
{
    private ServiceStatusInfo _status;
    private readonly string? _failWith;

    /// <summary>
    /// A non-null failWith makes every action fail with that text while leaving the status
    /// untouched. Null means every action succeeds.
    /// </summary>
    public FakeServiceController(ServiceStatusInfo initial, string? failWith = null)
    {
        _status = initial;
        _failWith = failWith;
    }

    public ServiceStatusInfo GetStatus() => _status;

    public Task<ServiceControlResult> StartAsync(CancellationToken cancellationToken) => Apply(ServiceState.Running, "started");
    public Task<ServiceControlResult> StopAsync(CancellationToken cancellationToken) => Apply(ServiceState.Stopped, "stopped");
    /// <summary>
    /// Restart ends in Running no matter what the previous state was, and so does Start.
    /// </summary>
    public Task<ServiceControlResult> RestartAsync(CancellationToken cancellationToken) => Apply(ServiceState.Running, "restarted");

    private Task<ServiceControlResult> Apply(ServiceState newState, string verb)
    {
        if (_failWith is not null)
        {
            // A failed attempt never disturbs the reported status; the error is surfaced.
            return Task.FromResult(new ServiceControlResult(false, _status, _failWith));
        }

        _status = new ServiceStatusInfo(newState, $"Service {verb} (fake).");
        return Task.FromResult(new ServiceControlResult(true, _status, null));
    }
}
