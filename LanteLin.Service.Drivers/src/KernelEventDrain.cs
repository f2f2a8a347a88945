using LanteLin.Contracts;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>Service-side result of one kernel event drain: the returned events and the
/// queue counters reported alongside them.</summary>
public sealed record KernelEventDrain(
    uint Returned,
    uint Remaining,
    ulong Dropped,
    ulong TotalSeen,
    IReadOnlyList<KernelEvent> Events);

/// <summary>Event-channel availability. An environment without the event control path
/// reports <see cref="Unavailable"/>.</summary>
public sealed record KernelEventCapability(
    bool Available,
    bool CallbackRegistered,
    uint CallbackMask,
    uint Capacity,
    uint Queued,
    ulong Dropped,
    ulong TotalSeen)
{
    /// <summary>
    /// All-zero counters with Available false; callers must check Available before reading any
    /// counter.
    /// </summary>
    public static readonly KernelEventCapability Unavailable = new(false, false, 0u, 0u, 0u, 0UL, 0UL);
    /// <summary>
    /// Each flag tests one bit of the mask, so a mask carrying other bits still reports the known
    /// callbacks independently.
    /// </summary>
    public bool ProcessCallback => (CallbackMask & KernelIoctl.CallbackProcess) != 0;
    public bool ImageCallback => (CallbackMask & KernelIoctl.CallbackImage) != 0;
    public bool RegistryCallback => (CallbackMask & KernelIoctl.CallbackRegistry) != 0;
}
