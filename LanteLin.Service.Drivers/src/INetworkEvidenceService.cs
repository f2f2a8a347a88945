/*
 * Network evidence as a snapshot of recent items plus a connection collection capped at 256 by
 * default.
 */
using LanteLin.Contracts;
namespace LanteLin.Service.Drivers
{
    public interface INetworkEvidenceService
    {
        NetworkEvidenceSnapshot GetSnapshot(int recentLimit = 100);
        bool IsAvailable { get; }
        IReadOnlyList<NetworkConnectionInfo> CollectConnections(int max = 256);
    }
}
