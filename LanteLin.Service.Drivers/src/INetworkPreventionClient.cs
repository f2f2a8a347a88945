/*
 * Client for the network prevention driver. It can enable the driver and send heartbeats. It can
 * clear all filters or commit filter additions and removals together in one batch. Each command
 * returns a bool for success.
 */
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers
{
    public interface INetworkPreventionClient
    {
        bool IsDriverAvailable();
        KernelDriverAvailability GetAvailability();
        PreventionVersion? GetVersion();
        PreventionStatus? GetStatus();
        bool SetEnabled(bool enabled);
        bool Heartbeat();
        bool ClearAll();
        bool CommitBatch(IReadOnlyList<PreventionFilterSpec> adds, IReadOnlyList<PreventionFilterSpec> removes);
    }
}
