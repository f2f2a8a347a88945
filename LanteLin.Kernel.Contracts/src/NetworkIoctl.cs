using System.Runtime.InteropServices;

namespace LanteLin.Kernel.Contracts;

/// <summary>
/// MW3 observation v1 of the user-mode ⇄ network-component contract. Mirrored
/// field-for-field by the driver's driver/NetworkIoctl.h — keep the two in lockstep.
/// WDK-free (IOCTL numbers are a fixed formula, versioned structures carry explicit
/// StructVersion fields), like KernelIoctl.cs.
/// </summary>
public static class NetworkIoctl
{
    /// <summary>Win32 device name as passed to CreateFile.</summary>
    public const string DevicePath = @"\\.\LanteLinNetwork";

    /// <summary>Wire-format version of the IOCTL_PM_NET_* family.</summary>
    public const uint ContractVersion = 1;

    // Must match the component's IOCTL_PM_NET_* and FILE_DEVICE_UNKNOWN.
    private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
    private const uint METHOD_BUFFERED = 0;
    private const uint FILE_READ_ACCESS = 0x0001;

    /// <summary>
    /// Uses the same formula as KernelIoctl.Ctl. The 0x9xx functions give 0x226400 and up, which
    /// keeps these codes apart from the kernel device's 0x8xx codes.
    /// </summary>
    private static uint Ctl(uint function) =>
        (FILE_DEVICE_UNKNOWN << 16) | (FILE_READ_ACCESS << 14) | (function << 2) | METHOD_BUFFERED;

    /// <summary>
    /// These function numbers are mirrored by the network component. Renumbering one without the
    /// other sends a request the component counts as an unknown code.
    /// </summary>
    public static readonly uint GetVersion = Ctl(0x900);
    public static readonly uint GetHealth = Ctl(0x901);
    public static readonly uint GetDiagnostics = Ctl(0x902);
    public static readonly uint GetEvents = Ctl(0x910);
    /// <summary>
    /// The GET_EVENTS reply is a NetworkDrainHeader followed by Returned NetworkEvent records, each
    /// 88 bytes under this layout.
    /// </summary>
    public static readonly uint GetEventStats = Ctl(0x911);

    /// <summary>State value for NetworkHealth.State when the component is serving normally.</summary>
    public const uint StateHealthy = 1;

    /// <summary>NetworkEvent.Source</summary>
    public const uint SourceWfp = 1;

    /// <summary>NetworkEvent.Kind — why the record exists, independent of its origin layer.</summary>
    public const uint NetKindAleConnect = 1;     // outbound connect attempt observed
    /// <summary>
    /// Kind records why the event was taken, while Direction records which way the traffic went.
    /// Read the two separately rather than deriving one from the other.
    /// </summary>
    public const uint NetKindAleRecvAccept = 2;  // inbound accept/recv

    /// <summary>NetworkEvent.Direction</summary>
    public const uint DirOutbound = 0;
    /// <summary>
    /// Outbound is 0, so a zeroed record reads as outbound. Rely on Kind to tell real records from
    /// empty ones.
    /// </summary>
    public const uint DirInbound = 1;

    /// <summary>NetworkEvent.IpVersion — which NetworkEvent.LocalAddr/RemoteAddr
    /// layout is meaningful (IPv4 in the first 4 bytes, IPv6 in all 16).</summary>
    public const uint IpV4 = 4;
    /// <summary>
    /// The values are the IP version numbers themselves, not address-family constants.
    /// </summary>
    public const uint IpV6 = 6;

    /// <summary>NetworkDiagnostics.Flags / NetworkStats.CalloutMask — which callouts
    /// registered successfully.</summary>
    public const uint LayerAleConnectV4 = 1u << 0;
    /// <summary>
    /// Each bit stands for one callout layer, per family and direction. A missing bit means that
    /// layer is not observed, and its events are absent rather than empty.
    /// </summary>
    public const uint LayerAleConnectV6 = 1u << 1;
    public const uint LayerAleRecvAcceptV4 = 1u << 2;
    public const uint LayerAleRecvAcceptV6 = 1u << 3;
}

/// <summary>
/// Driver → user-mode version snapshot (GET_VERSION).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkVersion
{
    public uint StructVersion;    // must be 1
    public uint DriverMajor;
    public uint DriverMinor;
    public uint ProtocolVersion;  // NetworkIoctl.ContractVersion = 1
}

/// <summary>Driver → user-mode diagnostics (GET_DIAGNOSTICS). Monotonic counters.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkDiagnostics
{
    public uint StructVersion;      // must be 1
    public uint Flags;              // NetworkIoctl.LayerXxx bits — which callouts are live (0 = none)
    public ulong UpTime100ns;       // driver uptime
    public ulong IoctlCount;        // valid IOCTLs handled (includes this query)
    public ulong RejectedCount;     // IOCTLs rejected (unknown code / bad size / bad version)
    public ulong UnknownCodeCount;
    public ulong BadSizeCount;
    public ulong BadVersionCount;
}

/// <summary>Driver → user-mode heartbeat snapshot (GET_HEALTH).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkHealth
{
    public uint StructVersion;       // must be 1
    public uint State;               // NetworkIoctl.StateHealthy when serving
    public ulong IoctlCount;        // valid IOCTLs handled (includes this query)
    public ulong RejectedCount;
}

/// <summary>Minimal versioned request input sent from user mode to the component.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkRequest
{
    public uint StructVersion;
    public uint Reserved;
}

/// <summary>
/// One fixed-size network-attempt record drained from the driver's event ring. This is an
/// OBSERVED connect attempt or an inbound connection — never treat one as proof traffic
/// actually reached its destination.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkEvent
{
    /// <summary>
    /// Layout: two ulongs (16 bytes), six uints (24), two 16-byte addresses (32), two ushorts (4),
    /// then a uint and a ulong (12). That is 88 bytes, with Reserved1 landing on offset 80.
    /// </summary>
    public ulong Sequence;

    /// <summary>Driver-local FILETIME (100ns ticks since 1601-01-01) when the callout captured
    /// this event — use for ordering relative to other records only.</summary>
    public ulong Timestamp100ns;

    public uint Source;       // NetworkIoctl.SourceWfp
    public uint Kind;         // NetworkIoctl.NetKindAleConnect / NetKindAleRecvAccept
    public uint ProcessId;
    public uint Direction;    // NetworkIoctl.DirOutbound / DirInbound
    public uint Protocol;     // IPPROTO_TCP=6, IPPROTO_UDP=17
    /// <summary>
    /// When this is IpV4, the address bytes 4 to 15 carry no meaning and must not be compared.
    /// </summary>
    public uint IpVersion;    // NetworkIoctl.IpV4 / IpV6 — which LocalAddr/RemoteAddr layout is real

    /// <summary>Network byte order. IPv4 occupies bytes 0..3; IPv6 occupies bytes 0..15.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] LocalAddr;

    /// <summary>
    /// The byte[] fields make this struct non-blittable. It has to go through
    /// Marshal.PtrToStructure or Marshal.StructureToPtr rather than a direct memory cast, and a
    /// managed instance needs 16-byte arrays to marshal out.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] RemoteAddr;

    /// <summary>
    /// Read these in the same byte order as the driver writes them. This contract states network
    /// order only for the addresses.
    /// </summary>
    public ushort LocalPort;
    public ushort RemotePort;

    /// <summary>Explicitly declared reserved space, keeping the layout free of implicit
    /// trailing padding.</summary>
    public uint Reserved0;
    /// <summary>
    /// Reserved0 brings the offset to 80, so this ulong needs no hidden padding. Removing either
    /// field shifts the record size away from the native mirror.
    /// </summary>
    public ulong Reserved1;
}

/// <summary>
/// Leading drain counters prepended to the packed NetworkEvent array in the GET_EVENTS
/// output buffer (same shape as KernelEventDrainHeader, kept separate so each contract can
/// evolve independently).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkDrainHeader
{
    /// <summary>
    /// Same 24-byte shape as KernelEventDrainHeader. Only Returned records follow it in the buffer.
    /// </summary>
    public uint Returned;      // number of NetworkEvent records that follow
    public uint Remaining;     // backlog still queued after this drain
    public ulong Dropped;      // lifetime records dropped by the drop-oldest ring
    public ulong TotalSeen;    // lifetime records enqueued
}

/// <summary>Derived ring statistics (GET_EVENT_STATS).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct NetworkStats
{
    public uint Capacity;        // ring slots
    public uint Queued;          // backlog right now
    public ulong Dropped;        // lifetime records dropped
    public ulong TotalSeen;      // lifetime records enqueued
    /// <summary>
    /// Uses NetworkIoctl.LayerXxx bits. 0 means no callout is registered, and so no events will
    /// arrive.
    /// </summary>
    public uint CalloutMask;     // which callouts are actually registered (NetworkIoctl.LayerXxx bits)
    public uint Reserved;
}
