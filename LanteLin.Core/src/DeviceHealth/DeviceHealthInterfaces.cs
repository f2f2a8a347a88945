using LanteLin.Contracts;

namespace LanteLin.Core.DeviceHealth;

/// <summary>Reads disk, battery and performance facts (Windows: WMI and performance counters).</summary>
public interface IDeviceHealthProvider
{
    (IReadOnlyList<DiskHealthDto> Disks, BatteryHealthDto Battery, PerformanceHealthDto Perf) Gather();
}

/// <summary>The device health command.</summary>
public interface IDeviceHealthCommandHandler
{
    Task<GetDeviceHealthResponse> GetAsync(GetDeviceHealthRequest request, CancellationToken cancellationToken);
}
