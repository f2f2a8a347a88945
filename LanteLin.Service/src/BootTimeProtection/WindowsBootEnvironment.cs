/*
 * Reports the system boot time and how the kernel driver's service is set to start. The service is
 * looked up by name among the drivers and services known to the Service Control Manager.
 */
using System.ServiceProcess;
using LanteLin.Contracts;
using LanteLin.Core.BootTime;

namespace LanteLin.Service.BootTimeProtection;

// Real boot time and the Boot-service "Start" type, from the system clock and the
// Service Control Manager.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsBootEnvironment(string? serviceName = null) : IBootEnvironment
{
    public const string KernelServiceName = "LanteLinKernel";

    private readonly string _serviceName = serviceName ?? KernelServiceName;

    public BootEnvironmentInfo Read()
    {
        var bootTime = SystemBootTimeUtc();
        // Boot time is computed before the platform check, so non-Windows callers still get a
        // time, paired with an Unknown start mode.
        if (!OperatingSystem.IsWindows()) return new BootEnvironmentInfo(BootStartMode.Unknown, bootTime);
        return new BootEnvironmentInfo(ReadStartMode(), bootTime);
    }

    private static DateTimeOffset SystemBootTimeUtc()
    {
        // TickCount64 counts milliseconds since the system started. For example, 7,200,000 ms
        // places boot two hours before now. On any exception the current time is returned instead.
        try { return DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64); }
        catch { return DateTimeOffset.UtcNow; }
    }

    private BootStartMode ReadStartMode()
    {
        ServiceController[]? drivers = null;
        ServiceController[]? services = null;
        try
        {
            drivers = ServiceController.GetDevices();
            services = ServiceController.GetServices();
            // Device drivers are searched before services, with names compared case-insensitively.
            // No match means NotInstalled.
            var ours = drivers.Concat(services).FirstOrDefault(s => string.Equals(s.ServiceName, _serviceName, StringComparison.OrdinalIgnoreCase));
            return ours is null ? BootStartMode.NotInstalled : Map(ours.StartType);
        }
        catch { return BootStartMode.Unknown; }
        finally
        {
            // Every controller from both lists is disposed, including the ones that did not match,
            // and also after an exception.
            foreach (var c in drivers ?? Array.Empty<ServiceController>()) c.Dispose();
            foreach (var c in services ?? Array.Empty<ServiceController>()) c.Dispose();
        }
    }

    /// <summary>
    /// Any start mode not listed here maps to Unknown.
    /// </summary>
    private static BootStartMode Map(ServiceStartMode mode) => mode switch
    {
        ServiceStartMode.Boot => BootStartMode.Boot,
        ServiceStartMode.System => BootStartMode.System,
        ServiceStartMode.Automatic => BootStartMode.Automatic,
        ServiceStartMode.Manual => BootStartMode.Manual,
        ServiceStartMode.Disabled => BootStartMode.Disabled,
        _ => BootStartMode.Unknown,
    };
}
