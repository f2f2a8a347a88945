using System.Runtime.InteropServices;

namespace LanteLin.Kernel.Contracts;

/// <summary>
/// MW2 v1 of the user-mode ⇄ kernel contract. Mirrored field-for-field by the driver's
/// Ioctl.h — keep the two in lockstep. WDK-free on purpose: IOCTL numbers are a fixed,
/// documented formula, and the versioned structures carry an explicit StructVersion
/// so either side can catch a drift.
/// </summary>
public static class KernelIoctl
{
    /// <summary>Win32 device name as passed to CreateFile.</summary>
    public const string DevicePath = @"\\.\LanteLinKernel";

    public const uint ContractVersion = 1;

    // Must match the driver's IOCTL_PM_* and FILE_DEVICE_UNKNOWN.
    private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
    /// <summary>
    /// METHOD_BUFFERED means every request and reply is copied through one system buffer, so each
    /// struct below is read and written as plain bytes of exactly its marshalled size.
    /// </summary>
    private const uint METHOD_BUFFERED = 0;
    /// <summary>
    /// All kernel codes need only read access, so a handle opened read-only can issue every one of
    /// them.
    /// </summary>
    private const uint FILE_READ_ACCESS = 0x0001;

    /// <summary>
    /// Packs the CTL_CODE fields as device type &lt;&lt; 16, access &lt;&lt; 14, function &lt;&lt;
    /// 2, method. For example, Ctl(0x800) = 0x220000 | 0x4000 | 0x2000 | 0 = 0x226000. Function
    /// numbers from 0x800 up are the range open to non-system codes.
    /// </summary>
    private static uint Ctl(uint function) =>
        (FILE_DEVICE_UNKNOWN << 16) | (FILE_READ_ACCESS << 14) | (function << 2) | METHOD_BUFFERED;

    /// <summary>
    /// Changing any function number here changes the wire code, for example 0x810 becomes 0x226040.
    /// The driver header must change in the same step.
    /// </summary>
    public static readonly uint GetVersion = Ctl(0x800);
    public static readonly uint GetHealth = Ctl(0x801);
    public static readonly uint GetDiagnostics = Ctl(0x802);

    /// <summary>State value for KernelHealth.State when the driver is serving normally.</summary>
    public const uint StateHealthy = 1;

    // Observation IOCTLs — the process event stream.
    public static readonly uint GetEvents = Ctl(0x810);
    /// <summary>
    /// The GET_EVENTS reply is one KernelEventDrainHeader followed by Returned KernelEvent records
    /// of 24 bytes each. Only Returned records are valid, whatever the buffer size.
    /// </summary>
    public static readonly uint GetEventStats = Ctl(0x811);
    /// <summary>
    /// The reply is a KernelProcessSetHeader followed by Returned PIDs. TotalLive may be larger
    /// than Returned when the caller's buffer is too small.
    /// </summary>
    public static readonly uint GetProcessSet = Ctl(0x812);

    /// <summary>Event kinds a KernelEvent.Kind can carry.</summary>
    public const uint EventKindProcessExit = 0;
    /// <summary>
    /// Kind decides how Flags is read. Exit and create events carry no defined Flags bits.
    /// </summary>
    public const uint EventKindProcessCreate = 1;
    public const uint EventKindImageLoad = 2;
    public const uint EventKindRegistry = 3;

    // Registry event operation codes (KernelEvent.Flags).
    public const uint RegOpSetValue = 1;
    /// <summary>
    /// On registry events Flags holds one of these codes, not a bitmask, so compare it with
    /// equality.
    /// </summary>
    public const uint RegOpDeleteKey = 2;
    public const uint RegOpDeleteValue = 3;
    public const uint RegOpRenameKey = 4;
    public const uint RegOpCreateKey = 5;

    // KernelEventStats.CallbackRegistered bitmask.
    public const uint CallbackProcess = 1u << 0;
    /// <summary>
    /// These are bits and may be combined. A value of 0 means no callback is registered.
    /// </summary>
    public const uint CallbackImage = 1u << 1;
    public const uint CallbackRegistry = 1u << 2;

    // KernelEvent.Flags on image-load events.
    public const uint ImgFlagSystemMode = 1u << 0;
    /// <summary>
    /// Bits 0 to 2 are independent flags. The signature level and type are packed fields further up
    /// the same Flags word.
    /// </summary>
    public const uint ImgFlagExtInfo = 1u << 1;
    public const uint ImgFlagSigned = 1u << 2;
    /// <summary>
    /// To read the level, take (Flags &gt;&gt; 8) &amp; 0xF.
    /// </summary>
    public const int ImgSigLevelShift = 8;          // signature level (4 bits)
    public const uint ImgSigLevelMask = 0xF;
    /// <summary>
    /// To read the type, take (Flags &gt;&gt; 12) &amp; 0x7. Bits 8 to 14 must stay clear of the
    /// single-bit flags above.
    /// </summary>
    public const int ImgSigTypeShift = 12;          // signature type (3 bits)
    public const uint ImgSigTypeMask = 0x7;
}

/// <summary>
/// Driver → user-mode version snapshot (GET_VERSION).
/// LayoutKind.Sequential+Pack=8 nails the exact byte layout the driver emits.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelVersion
{
    /// <summary>
    /// A reader should check this before trusting any other field, since a layout change on either
    /// side shows up here first.
    /// </summary>
    public uint StructVersion;    // must be 1
    public uint DriverMajor;
    public uint DriverMinor;
    /// <summary>
    /// Compare this with KernelIoctl.ContractVersion to tell a wire-format mismatch apart from a
    /// change in the driver's build number.
    /// </summary>
    public uint ProtocolVersion;  // KernelIoctl.ContractVersion = 1
}

/// <summary>Driver → user-mode diagnostics snapshot (GET_DIAGNOSTICS). Monotonic counters.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelDiagnostics
{
    public uint StructVersion;      // must be 1
    public uint Flags;              // driver status flags
    public ulong UpTime100ns;       // driver uptime
    /// <summary>
    /// Rejected calls are counted separately, so IoctlCount plus RejectedCount covers every request
    /// the driver saw.
    /// </summary>
    public ulong IoctlCount;        // valid IOCTLs handled (includes this query)
    public ulong RejectedCount;     // rejected (unknown code / bad size / bad version)
    public ulong UnknownCodeCount;
    public ulong BadSizeCount;
    public ulong BadVersionCount;
}

/// <summary>Driver → user-mode heartbeat snapshot (GET_HEALTH).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelHealth
{
    public uint StructVersion;      // must be 1
    public uint State;              // KernelIoctl.StateHealthy when serving
    public ulong IoctlCount;        // valid IOCTLs handled (includes this query)
    public ulong RejectedCount;
}

/// <summary>Minimal versioned request input sent from user mode to the driver.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelRequest
{
    /// <summary>
    /// Sent as the input of versioned requests so the driver can reject a mismatch, which is
    /// counted in BadVersionCount.
    /// </summary>
    public uint StructVersion;
    public uint Reserved;
}

/// <summary>
/// One fixed-size record drained from the driver's event ring. Layout is Pack=8: one leading
/// ulong followed by four uint fields; do not reorder without updating the native mirror.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelEvent
{
    /// <summary>
    /// The ulong comes first so the four uints pack behind it with no padding, making the record 24
    /// bytes.
    /// </summary>
    public ulong Sequence;           // event sequence
    public uint ProcessId;           // PID the event refers to
    public uint ParentProcessId;     // parent PID on creation
    public uint Kind;                // KernelIoctl.EventKind*
    public uint Flags;               // image-load: ImgFlag* bits; registry: RegOp* code
}

/// <summary>
/// Leading drain counters prepended to the packed KernelEvent array in the GET_EVENTS output
/// buffer. `Returned` counts how many KernelEvent follow; `Remaining` is the ring's backlog
/// after this drain; `Dropped`/`TotalSeen` are monotonic ring counters.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelEventDrainHeader
{
    /// <summary>
    /// These two uints fill exactly 8 bytes ahead of the ulongs, so this header is 24 bytes with no
    /// padding.
    /// </summary>
    public uint Returned;            // number of KernelEvent records that follow
    public uint Remaining;           // backlog still queued after this drain
    /// <summary>
    /// Dropped and TotalSeen are lifetime totals. The loss since the last drain is the difference
    /// between two successive readings.
    /// </summary>
    public ulong Dropped;            // lifetime records dropped by the drop-oldest ring
    public ulong TotalSeen;          // lifetime records enqueued
}

/// <summary>Derived ring statistics (GET_EVENT_STATS).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelEventStats
{
    /// <summary>
    /// This struct is 32 bytes. The trailing Reserved keeps its size a multiple of 8.
    /// </summary>
    public uint Capacity;            // ring slots
    public uint Queued;              // backlog right now
    public ulong Dropped;            // lifetime records dropped
    public ulong TotalSeen;          // lifetime records enqueued
    public uint CallbackRegistered;  // bit0=process, bit1=image, bit2=registry
    public uint Reserved;
}

/// <summary>
/// Leading header in the GET_PROCESS_SET output buffer. Layout is Pack=8: the two leading
/// uint fields fill the 8-byte boundary before the ulong `Dropped`, so field order here is
/// load-bearing.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct KernelProcessSetHeader
{
    /// <summary>
    /// Read exactly Returned PIDs after this header, and no more.
    /// </summary>
    public uint Returned;            // PIDs actually copied into the caller's buffer
    public uint TotalLive;           // full live-process count at snapshot time
    public ulong Dropped;            // PIDs dropped during the snapshot
}
