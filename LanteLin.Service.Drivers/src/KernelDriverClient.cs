/*
 * Sends read-only requests to the kernel driver through DriverDevice. Each request opens and
 * closes the device. Fixed-size replies are read as single structs. Event drains and process sets
 * come back as a header followed by records, and the record count read is the smaller of what the
 * header declares and what the reply holds.
 */
using System.Runtime.InteropServices;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Read-only client of the kernel driver's device (<see cref="KernelIoctl.DevicePath"/>). Every
/// query sends the versioned <see cref="KernelRequest"/>; a missing device or failed request
/// yields null / empty results, never an exception.
/// </summary>
public sealed class KernelDriverClient : IKernelDriverClient
{
    /// <summary>PIDs requested per GET_PROCESS_SET; TotalLive tells when more were live.</summary>
    private const int ProcessSetCapacity = 16384;

    /// <summary>
    /// Built once and reused for every request; it sets only StructVersion, to the contract
    /// version.
    /// </summary>
    private static readonly byte[] Request = DriverDevice.ToBytes(new KernelRequest { StructVersion = KernelIoctl.ContractVersion });

    /// <summary>
    /// Each call probes by opening the device, so the answer reflects the moment of the call only.
    /// </summary>
    public bool IsDriverAvailable() => GetAvailability() == KernelDriverAvailability.Available;

    public KernelDriverAvailability GetAvailability() => DriverDevice.Probe(KernelIoctl.DevicePath);

    public KernelVersion? GetVersion() => DriverDevice.Query<KernelVersion>(KernelIoctl.DevicePath, KernelIoctl.GetVersion, Request);

    public KernelHealth? GetHealth() => DriverDevice.Query<KernelHealth>(KernelIoctl.DevicePath, KernelIoctl.GetHealth, Request);

    public KernelDiagnostics? GetDiagnostics() => DriverDevice.Query<KernelDiagnostics>(KernelIoctl.DevicePath, KernelIoctl.GetDiagnostics, Request);

    public KernelEventStats? GetEventStats() => DriverDevice.Query<KernelEventStats>(KernelIoctl.DevicePath, KernelIoctl.GetEventStats, Request);

    public KernelEventDrain DrainEvents(int maxEvents)
    {
        int header = Marshal.SizeOf<KernelEventDrainHeader>();
        // The buffer has room for the header plus maxEvents records, and at least one; maxEvents 0
        // still requests room for one event.
        byte[]? reply = DriverDevice.Call(KernelIoctl.DevicePath, KernelIoctl.GetEvents, Request,
            header + Math.Max(1, maxEvents) * Marshal.SizeOf<KernelEvent>());
        if (reply is null || reply.Length < header)
            return new KernelEventDrain(0u, 0u, 0UL, 0UL, Array.Empty<KernelEvent>());
        var h = DriverDevice.Read<KernelEventDrainHeader>(reply, 0);
        var events = DriverDevice.ReadRecords<KernelEvent>(reply, header, h.Returned);
        // Returned is recounted from the records actually read, which can be fewer than the
        // header's count when the reply was short.
        return new KernelEventDrain((uint)events.Count, h.Remaining, h.Dropped, h.TotalSeen, events);
    }

    public KernelProcessSet GetProcessSet()
    {
        int header = Marshal.SizeOf<KernelProcessSetHeader>();
        // Room after the header for ProcessSetCapacity 32-bit PIDs.
        byte[]? reply = DriverDevice.Call(KernelIoctl.DevicePath, KernelIoctl.GetProcessSet, Request,
            header + ProcessSetCapacity * sizeof(uint));
        if (reply is null || reply.Length < header) return KernelProcessSet.Empty;
        var h = DriverDevice.Read<KernelProcessSetHeader>(reply, 0);
        var pids = DriverDevice.ReadRecords<uint>(reply, header, h.Returned);
        return new KernelProcessSet((uint)pids.Count, h.TotalLive, h.Dropped, pids);
    }
}
