/*
 * Contracts for clients that talk to the kernel driver and the network evidence driver. Each
 * client reports whether its driver is reachable, as a bool and as a more detailed availability
 * value. Each can read version, health, diagnostics and event statistics, where a null result
 * means the value could not be read. Each can also drain up to a caller-given number of queued
 * events.
 */
using LanteLin.Kernel.Contracts;
namespace LanteLin.Service.Drivers
{
    /// <summary>
    /// Distinguishes a driver that is not loaded from one that is present but cannot be opened, and
    /// from other failures.
    /// </summary>
    public enum KernelDriverAvailability
    {
        Available,
        NotLoaded,
        AccessDenied,
        Error
    }

    public interface IKernelDriverClient
    {
        bool IsDriverAvailable();
        KernelDriverAvailability GetAvailability();
        KernelVersion? GetVersion();
        KernelHealth? GetHealth();
        KernelDiagnostics? GetDiagnostics();
        KernelEventStats? GetEventStats();
        /// <summary>
        /// maxEvents caps how many queued events one call takes; events past the cap are left for a
        /// later drain.
        /// </summary>
        KernelEventDrain DrainEvents(int maxEvents);
        KernelProcessSet GetProcessSet();
    }

    public interface INetworkEvidenceClient
    {
        bool IsDriverAvailable();
        KernelDriverAvailability GetAvailability();
        NetworkVersion? GetVersion();
        NetworkHealth? GetHealth();
        NetworkDiagnostics? GetDiagnostics();
        NetworkStats? GetEventStats();
        NetworkEventDrain DrainEvents(int maxEvents);
    }
}
