namespace LanteLin.Core.Hosting;

/// <summary>Internal service status: the state and an optional human-readable detail.</summary>
public sealed record ServiceStatusInfo(ServiceState State, string? Detail = null)
{
    /// <summary>The service is not installed.</summary>
    public static ServiceStatusInfo NotInstalled { get; } =
        new(ServiceState.NotInstalled, "Service is not installed.");

    /// <summary>True when the service exists (installed, stopped or running).</summary>
    public bool IsInstalled =>
        State is ServiceState.Installed or ServiceState.Stopped or ServiceState.Running;

    /// <summary>True when the service is running.</summary>
    public bool IsRunning => State == ServiceState.Running;

    /// <summary>A status whose state could not be determined.</summary>
    public static ServiceStatusInfo Unknown(string? detail = null) => new(ServiceState.Unknown, detail);
}

/// <summary>
/// Supplies a precomputed status.
/// </summary>
public sealed class StaticServiceStatusProvider : IServiceStatusProvider
{
    private readonly ServiceStatusInfo _status;

    public StaticServiceStatusProvider(ServiceStatusInfo status)
    {
        _status = status;
    }

    public ServiceStatusInfo GetStatus() => _status;
}
