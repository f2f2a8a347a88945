using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>Service-side result of one network event drain (mirror of <see cref="KernelEventDrain"/>).</summary>
public sealed record NetworkEventDrain(
    uint Returned,
    uint Remaining,
    ulong Dropped,
    ulong TotalSeen,
    IReadOnlyList<NetworkEvent> Events)
{
    public static readonly NetworkEventDrain Empty = new(0u, 0u, 0UL, 0UL, Array.Empty<NetworkEvent>());
}

/// <summary>Network event-channel availability (mirror of <see cref="KernelEventCapability"/>).
/// An environment without the network component reports <see cref="Unavailable"/>.</summary>
public sealed record NetworkEventCapability(
    bool Available,
    uint CalloutMask,
    uint Capacity,
    uint Queued,
    ulong Dropped,
    ulong TotalSeen)
{
    public static readonly NetworkEventCapability Unavailable = new(false, 0u, 0u, 0u, 0UL, 0UL);

    /// <summary>Names of the callout layers whose bit is set in <see cref="CalloutMask"/>.</summary>
    public IReadOnlyList<string> RegisteredLayers => LayerNames(CalloutMask);

    internal static IReadOnlyList<string> LayerNames(uint mask)
    {
        var names = new List<string>();
        if ((mask & NetworkIoctl.LayerAleConnectV4) != 0) names.Add("ALE_AUTH_CONNECT_V4");
        if ((mask & NetworkIoctl.LayerAleConnectV6) != 0) names.Add("ALE_AUTH_CONNECT_V6");
        if ((mask & NetworkIoctl.LayerAleRecvAcceptV4) != 0) names.Add("ALE_AUTH_RECV_ACCEPT_V4");
        if ((mask & NetworkIoctl.LayerAleRecvAcceptV6) != 0) names.Add("ALE_AUTH_RECV_ACCEPT_V6");
        return names;
    }
}
