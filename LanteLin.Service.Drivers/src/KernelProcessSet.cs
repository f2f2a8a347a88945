namespace LanteLin.Service.Drivers;

/// <summary>Service-side result of GET_PROCESS_SET: the header counters and the returned PIDs.
/// TotalLive may exceed Returned when the buffer was too small.</summary>
public sealed record KernelProcessSet(
    uint Returned,
    uint TotalLive,
    ulong Dropped,
    IReadOnlyList<uint> Pids)
{
    public static readonly KernelProcessSet Empty = new(0u, 0u, 0UL, Array.Empty<uint>());
}
