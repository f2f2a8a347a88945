using System.Runtime.InteropServices;

namespace LanteLin.Kernel.Contracts;

/// <summary>
/// MW4 Prevention v1 of the user-mode ⇄ network-component contract, on its own
/// device (NOT folded into NetworkIoctl.cs, which is observation-shaped — enforcement
/// and diagnostic structures are kept in separate contracts). Mirrored field-for-field by
/// driver/PreventionIoctl.h — keep the two in lockstep, exactly as with the sibling contract files.
/// </summary>
public static class PreventionIoctl
{
    /// <summary>Win32 device name as passed to CreateFile — SEPARATE from
    /// NetworkIoctl.DevicePath (`LanteLinNetwork`), deliberately.</summary>
    public const string DevicePath = @"\\.\LanteLinNetworkPrevention";

    /// <summary>Wire-format version of the IOCTL_PM_NETWORK_PREVENTION_* family.</summary>
    public const uint ContractVersion = 1;

    // Must match the component's IOCTL_PM_NETWORK_PREVENTION_* and METHOD_BUFFERED.
    private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
    private const uint METHOD_BUFFERED = 0;
    private const uint FILE_READ_ACCESS = 0x0001;
    /// <summary>
    /// A handle opened without write access can only query. The mutating codes below are refused
    /// for it.
    /// </summary>
    private const uint FILE_WRITE_ACCESS = 0x0002;

    /// <summary>
    /// Unlike the other Ctl helpers, this one takes the access bits as a parameter. For example,
    /// Ctl(0xC00, read) = 0x227000 and Ctl(0xC10, write) = 0x22B040.
    /// </summary>
    private static uint Ctl(uint function, uint access) =>
        (FILE_DEVICE_UNKNOWN << 16) | (access << 14) | (function << 2) | METHOD_BUFFERED;

    // GET_* are query-only; every mutating IOCTL requires FILE_WRITE_ACCESS.
    public static readonly uint GetVersion = Ctl(0xC00, FILE_READ_ACCESS);
    public static readonly uint GetStatus = Ctl(0xC01, FILE_READ_ACCESS);
    /// <summary>
    /// Staged ops are meant to take effect as one unit at Commit, and Abort discards them.
    /// StagedOps and InTransaction in PreventionStatus expose this state.
    /// </summary>
    public static readonly uint Begin = Ctl(0xC10, FILE_WRITE_ACCESS);
    public static readonly uint Stage = Ctl(0xC11, FILE_WRITE_ACCESS);
    public static readonly uint Commit = Ctl(0xC12, FILE_WRITE_ACCESS);
    public static readonly uint Abort = Ctl(0xC13, FILE_WRITE_ACCESS);
    /// <summary>
    /// ClearAll targets rules that are already active. Abort only drops operations still staged in
    /// the open transaction.
    /// </summary>
    public static readonly uint ClearAll = Ctl(0xC14, FILE_WRITE_ACCESS);  // "remove my rules" — distinct from Abort
    public static readonly uint SetEnabled = Ctl(0xC15, FILE_WRITE_ACCESS);
    /// <summary>
    /// Heartbeat needs write access and updates LastHeartbeat100ns. When DeadmanMs is non-zero,
    /// that timestamp is what its age is measured against.
    /// </summary>
    public static readonly uint Heartbeat = Ctl(0xC16, FILE_WRITE_ACCESS);

    /// <summary>PreventionStageOp.OpType</summary>
    public const uint OpAdd = 1;
    /// <summary>
    /// Any other OpType value is outside the contract.
    /// </summary>
    public const uint OpRemove = 2;

    /// <summary>PreventionFilterSpec.Direction / PreventionStatus.CalloutMask bits mirror
    /// NetworkIoctl.DirXxx / NetworkIoctl.LayerXxx numerically — restated here under this
    /// contract's own names so a prevention consumer never has to reach into the observation
    /// file for constants it will reasonably also want.</summary>
    public const uint DirOutbound = 0;
    /// <summary>
    /// Outbound is 0, so a zero-filled spec means outbound.
    /// </summary>
    public const uint DirInbound = 1;

    /// <summary>PreventionFilterSpec.IpVersion — same values NetworkIoctl.IpV4/IpV6 use.</summary>
    public const uint IpV4 = 4;
    public const uint IpV6 = 6;

    /// <summary>
    /// This is the upper bound for PreventionStatus.ActiveFilters.
    /// </summary>
    public const uint MaxFilters = 256;     // filter table capacity
    /// <summary>
    /// These must stay numerically equal to the NetworkIoctl layer bits, because both contracts
    /// describe the same callout layers.
    /// </summary>
    public const uint LayerConnectV4 = 1u << 0;     // = NetworkIoctl.LayerAleConnectV4
    public const uint LayerConnectV6 = 1u << 1;     // = NetworkIoctl.LayerAleConnectV6
    public const uint LayerRecvAcceptV4 = 1u << 2;  // = NetworkIoctl.LayerAleRecvAcceptV4
    public const uint LayerRecvAcceptV6 = 1u << 3;  // = NetworkIoctl.LayerAleRecvAcceptV6
}

/// <summary>Driver -> user-mode version snapshot (GET_VERSION).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct PreventionVersion
{
    public uint StructVersion;    // must be 1
    public uint DriverMajor;
    public uint DriverMinor;
    public uint ProtocolVersion;  // PreventionIoctl.ContractVersion = 1
}

/// <summary>
/// Driver -> user-mode status snapshot (GET_STATUS). `LastHeartbeat100ns`/`Now100ns` are driver
/// FILETIME-local ticks — relative ordering/age only, never a cross-boundary timestamp.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct PreventionStatus
{
    /// <summary>
    /// Eight uints make 32 bytes, so the ulongs that follow start on an 8-byte boundary. The struct
    /// totals 72 bytes.
    /// </summary>
    public uint StructVersion;      // must be 1
    public uint Enabled;            // 0/1 — the single global on/off (SET_ENABLED)
    public uint ActiveFilters;      // current filter table size
    public uint StagedOps;          // pending buffered ops
    public uint InTransaction;      // 0/1
    /// <summary>
    /// 0 turns the heartbeat timeout off, so Heartbeat calls then have no timing duty.
    /// </summary>
    public uint DeadmanMs;          // 0 = disabled
    public uint CalloutMask;        // PreventionIoctl.LayerXxx bits — which layers are live
    public uint Reserved;
    /// <summary>
    /// Subtract this from Now100ns, taken from the same snapshot, to get the heartbeat's age. Never
    /// compare it against the user-mode clock.
    /// </summary>
    public ulong LastHeartbeat100ns;  // driver-local FILETIME of the most recent accepted Heartbeat IOCTL
    public ulong Now100ns;            // driver-local FILETIME at the moment this snapshot was produced
    public ulong Committed;         // cumulative — committed modifications since load
    public ulong Flushes;           // cumulative — flushes since load
    public ulong Rejected;          // cumulative — staged/committed operations rejected
}

/// <summary>
/// One filter's matching criteria, by value (PreventionIoctl.Stage) — NEVER by raw user-mode
/// pointer. The fields together form the filter's identity, used to match it for OpRemove.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct PreventionFilterSpec
{
    /// <summary>Network byte order. IPv4 occupies bytes 0..3; IPv6 occupies bytes 0..15.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] RemoteAddr;

    /// <summary>
    /// RemotePort and Protocol are ushorts that share one 4-byte slot. Widening either one moves
    /// every field after it.
    /// </summary>
    public ushort RemotePort;

    /// <summary>6 = TCP, 17 = UDP</summary>
    public ushort Protocol;

    /// <summary>PreventionIoctl.DirOutbound = 0, PreventionIoctl.DirInbound = 1</summary>
    public uint Direction;

    /// <summary>PreventionIoctl.IpV4 = 4, PreventionIoctl.IpV6 = 6</summary>
    public uint IpVersion;

    /// <summary>Explicitly declared reserved space, keeping the layout free of implicit
    /// trailing padding.</summary>
    public uint Reserved;
}

/// <summary>
/// One staged operation (PreventionIoctl.Stage input): OpType (OpAdd/OpRemove) plus the
/// filter it applies to.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct PreventionStageOp
{
    public uint OpType;
    public uint Reserved;
    /// <summary>
    /// OpType and Reserved fill the first 8 bytes, so Spec starts at offset 8 and the operation is
    /// 40 bytes: 8 bytes plus the 32-byte spec.
    /// </summary>
    public PreventionFilterSpec Spec;
}
