using LanteLin.Contracts;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Service-side production <see cref="IKernelEventReader"/>: wraps the
/// read-only kernel client, maps the kernel wire event kinds to the contract
/// vocabulary, and degrades to UNAVAILABLE / no events on any failure (device
/// missing, no driver, IOCTL failure). Strictly evidence — no verdicts, no
/// hiding, no blocking, no kernel writes.
/// </summary>
public sealed class KernelEventReader : IKernelEventReader
{
    private readonly IKernelDriverClient _client;

    public KernelEventReader(IKernelDriverClient client)
    {
        _client = client;
    }

    public KernelEventCapability GetCapability()
    {
        try
        {
            // A null result means no device or driver; it is reported the same way as a thrown
            // failure.
            var stats = _client.GetEventStats();
            if (stats is null)
            {
                return KernelEventCapability.Unavailable;
            }

            KernelEventStats s = stats.Value;
            return new KernelEventCapability(
                true,
                s.CallbackRegistered != 0,
                s.CallbackRegistered,
                s.Capacity,
                s.Queued,
                s.Dropped,
                s.TotalSeen);
        }
        catch
        {
            return KernelEventCapability.Unavailable;
        }
    }

    public IReadOnlyList<KernelSecurityEvent> Drain(int maxEvents = 256)
    {
        try
        {
            KernelEventDrain? drain = _client.DrainEvents(maxEvents);
            // An empty drain returns the shared empty array rather than allocating a list.
            if (drain is null || drain.Events.Count == 0)
            {
                return Array.Empty<KernelSecurityEvent>();
            }

            var events = new List<KernelSecurityEvent>(drain.Events.Count);
            foreach (KernelEvent e in drain.Events)
            {
                events.Add(new KernelSecurityEvent(
                    e.Sequence,
                    e.ProcessId,
                    e.ParentProcessId,
                    MapKind(e.Kind),
                    e.Flags));
            }

            return events;
        }
        catch
        {
            return Array.Empty<KernelSecurityEvent>();
        }
    }

    /// <summary>
    /// Unrecognised wire kinds map to Unknown instead of throwing, so a newer driver cannot break
    /// the reader.
    /// </summary>
    private static KernelEventKind MapKind(uint wireKind) => wireKind switch
    {
        KernelIoctl.EventKindProcessCreate => KernelEventKind.ProcessCreate,
        KernelIoctl.EventKindProcessExit => KernelEventKind.ProcessExit,
        KernelIoctl.EventKindImageLoad => KernelEventKind.ImageLoad,
        KernelIoctl.EventKindRegistry => KernelEventKind.RegistryOp,
        _ => KernelEventKind.Unknown,
    };
}
