/*
 * Talks to the network observation device through DriverDevice. Each query sends the same
 * versioned request to the device path and reads back one fixed-layout struct. DrainEvents reads a
 * header followed by packed event records.
 */
using System.Runtime.InteropServices;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Read-only client of the network observation component's device
/// (<see cref="NetworkIoctl.DevicePath"/>), shaped like <see cref="KernelDriverClient"/>.
/// </summary>
public sealed class NetworkEvidenceDriverClient : INetworkEvidenceClient
{
    /// <summary>
    /// Built once and reused by every query and drain; the contract version is the only field set
    /// in it.
    /// </summary>
    private static readonly byte[] Request = DriverDevice.ToBytes(new NetworkRequest { StructVersion = NetworkIoctl.ContractVersion });

    /// <summary>
    /// Only the Available probe result counts; every other availability value reads as absent.
    /// </summary>
    public bool IsDriverAvailable() => GetAvailability() == KernelDriverAvailability.Available;

    public KernelDriverAvailability GetAvailability() => DriverDevice.Probe(NetworkIoctl.DevicePath);

    public NetworkVersion? GetVersion() => DriverDevice.Query<NetworkVersion>(NetworkIoctl.DevicePath, NetworkIoctl.GetVersion, Request);

    public NetworkHealth? GetHealth() => DriverDevice.Query<NetworkHealth>(NetworkIoctl.DevicePath, NetworkIoctl.GetHealth, Request);

    public NetworkDiagnostics? GetDiagnostics() => DriverDevice.Query<NetworkDiagnostics>(NetworkIoctl.DevicePath, NetworkIoctl.GetDiagnostics, Request);

    public NetworkStats? GetEventStats() => DriverDevice.Query<NetworkStats>(NetworkIoctl.DevicePath, NetworkIoctl.GetEventStats, Request);

    public NetworkEventDrain DrainEvents(int maxEvents)
    {
        int header = Marshal.SizeOf<NetworkDrainHeader>();
        // The reply buffer fits the header plus maxEvents records, with room for at least one: a
        // maxEvents of 0 or less still asks for one record.
        byte[]? reply = DriverDevice.Call(NetworkIoctl.DevicePath, NetworkIoctl.GetEvents, Request,
            header + Math.Max(1, maxEvents) * Marshal.SizeOf<NetworkEvent>());
        // A missing or truncated reply, too short even for the header, gives the empty drain.
        if (reply is null || reply.Length < header) return NetworkEventDrain.Empty;
        var h = DriverDevice.Read<NetworkDrainHeader>(reply, 0);
        var events = DriverDevice.ReadRecords<NetworkEvent>(reply, header, h.Returned);
        // The count reported is the number of records actually read back, not the header's
        // Returned field.
        return new NetworkEventDrain((uint)events.Count, h.Remaining, h.Dropped, h.TotalSeen, events);
    }
}
