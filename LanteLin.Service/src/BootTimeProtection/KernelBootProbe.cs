/*
 * Turns several kernel driver queries into one KernelBootFacts record. An unavailable driver or
 * any exception during the queries collapses to the all-false result with no boot time.
 */
using LanteLin.Core.BootTime;
using LanteLin.Kernel.Contracts;
using LanteLin.Service.Drivers;

namespace LanteLin.Service.BootTimeProtection;

// Queries the kernel driver once and distills the facts the boot-time protection
// evaluator needs. A missing driver or a failed status query yields all facts false.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class KernelBootProbe(IKernelDriverClient client) : IKernelBootProbe
{
    private readonly IKernelDriverClient _client = client;

    public KernelBootFacts Probe()
    {
        try
        {
            if (_client.GetAvailability() != KernelDriverAvailability.Available)
                return new KernelBootFacts(false, false, false, false, null);

            var version = _client.GetVersion();
            // The load counts as OK only when the driver reports structure version 1. A null
            // version or any other number gives false.
            var loadOk = version.HasValue && version.Value.StructVersion == 1u;

            var health = _client.GetHealth();
            var healthy = health.HasValue && health.Value.State == 1u;

            var diag = _client.GetDiagnostics();
            // Boot time is derived from the driver's uptime in 100 ns ticks. For example,
            // 36,000,000,000 ticks is one hour, so the boot time is now minus one hour.
            DateTimeOffset? bootTime = diag.HasValue
                ? DateTimeOffset.UtcNow - TimeSpan.FromTicks((long)diag.Value.UpTime100ns)
                : null;

            var stats = _client.GetEventStats();
            var callbackRegistered = stats.HasValue && stats.Value.CallbackRegistered != 0u;

            return new KernelBootFacts(true, healthy, loadOk, callbackRegistered, bootTime);
        }
        catch
        {
            return new KernelBootFacts(false, false, false, false, null);
        }
    }
}
