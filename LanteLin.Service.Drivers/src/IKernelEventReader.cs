/*
 * Readers that report what event capability is present and drain security or network events, 256
 * at most by default.
 */
using LanteLin.Contracts;
namespace LanteLin.Service.Drivers
{
    public interface IKernelEventReader
    {
        KernelEventCapability GetCapability();
        IReadOnlyList<KernelSecurityEvent> Drain(int maxEvents = 256);
    }

    public interface INetworkEventReader
    {
        NetworkEventCapability GetCapability();
        IReadOnlyList<NetworkConnectionInfo> Drain(int maxEvents = 256);
    }
}
