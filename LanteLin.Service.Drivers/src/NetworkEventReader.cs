using System.Net;
using LanteLin.Contracts;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Service-side production <see cref="INetworkEventReader"/> (mirror of
/// <see cref="KernelEventReader"/>): wraps the read-only network client, maps wire records to
/// <see cref="NetworkConnectionInfo"/>, and degrades to UNAVAILABLE / no events on any failure.
/// Observe-only.
/// </summary>
public sealed class NetworkEventReader : INetworkEventReader
{
    private readonly INetworkEvidenceClient _client;

    public NetworkEventReader(INetworkEvidenceClient client)
    {
        _client = client;
    }

    public NetworkEventCapability GetCapability()
    {
        try
        {
            NetworkStats? stats = _client.GetEventStats();
            if (stats is null) return NetworkEventCapability.Unavailable;
            NetworkStats s = stats.Value;
            return new NetworkEventCapability(true, s.CalloutMask, s.Capacity, s.Queued, s.Dropped, s.TotalSeen);
        }
        catch
        {
            return NetworkEventCapability.Unavailable;
        }
    }

    public IReadOnlyList<NetworkConnectionInfo> Drain(int maxEvents = 256)
    {
        try
        {
            NetworkEventDrain drain = _client.DrainEvents(maxEvents);
            if (drain is null || drain.Events.Count == 0) return Array.Empty<NetworkConnectionInfo>();
            // The driver's timestamp is driver-local (ordering only), so the drain time is the
            // observation time.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return drain.Events.Select(e => new NetworkConnectionInfo(
                e.Sequence,
                e.ProcessId,
                e.Direction == NetworkIoctl.DirInbound ? "Inbound" : "Outbound",
                e.Protocol switch { 6 => "TCP", 17 => "UDP", var p => p.ToString() },
                e.IpVersion == NetworkIoctl.IpV6 ? "IPv6" : "IPv4",
                Address(e.LocalAddr, e.IpVersion),
                e.LocalPort,
                Address(e.RemoteAddr, e.IpVersion),
                e.RemotePort,
                now)).ToList();
        }
        catch
        {
            return Array.Empty<NetworkConnectionInfo>();
        }
    }

    private static string Address(byte[]? bytes, uint ipVersion)
    {
        if (bytes is null || bytes.Length < 16) return string.Empty;
        return new IPAddress(ipVersion == NetworkIoctl.IpV6 ? bytes : bytes.AsSpan(0, 4)).ToString();
    }
}
