using LanteLin.Contracts;

namespace LanteLin.Core.BootTime;

/// <summary>How the kernel driver is configured to start, and when the system booted.</summary>
public sealed record BootEnvironmentInfo(BootStartMode StartMode, DateTimeOffset SystemBootTimeUtc);

/// <summary>Reads the boot environment (the driver's start type and the system boot time).</summary>
public interface IBootEnvironment
{
    BootEnvironmentInfo Read();
}

/// <summary>What the kernel driver reports about itself; all false when it is absent.</summary>
public sealed record KernelBootFacts(
    bool DriverAvailable,
    bool DriverHealthy,
    bool LoadOk,
    bool CallbackRegistered,
    DateTimeOffset? DriverObservingSinceUtc);

/// <summary>Queries the kernel driver once for the boot-time facts.</summary>
public interface IKernelBootProbe
{
    KernelBootFacts Probe();
}

public interface IBootTimeProtectionCommandHandler
{
    Task<GetBootTimeStatusResponse> GetStatusAsync(GetBootTimeStatusRequest request, CancellationToken cancellationToken);
    Task<GetBootSessionHistoryResponse> GetHistoryAsync(GetBootSessionHistoryRequest request, CancellationToken cancellationToken);
}
