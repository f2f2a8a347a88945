/*
 * Sends control requests to the prevention device. Single requests succeed when DriverDevice
 * returns a non-null reply. CommitBatch runs a whole Begin, Stage, Commit exchange on one handle
 * it opens itself.
 */
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Client of the prevention component's device (<see cref="PreventionIoctl.DevicePath"/>). The
/// device is opened for read and write, since every mutating request needs write access. A batch
/// is one Begin / Stage... / Commit transaction on one handle, aborted on the first refusal.
/// </summary>
public sealed class NetworkPreventionDriverClient : INetworkPreventionClient
{
    public bool IsDriverAvailable() => GetAvailability() == KernelDriverAvailability.Available;

    /// <summary>
    /// The probe asks for write access, matching how every mutating request here opens the device.
    /// </summary>
    public KernelDriverAvailability GetAvailability() => DriverDevice.Probe(PreventionIoctl.DevicePath, write: true);

    public PreventionVersion? GetVersion() => DriverDevice.Query<PreventionVersion>(PreventionIoctl.DevicePath, PreventionIoctl.GetVersion);

    public PreventionStatus? GetStatus() => DriverDevice.Query<PreventionStatus>(PreventionIoctl.DevicePath, PreventionIoctl.GetStatus);

    /// <summary>
    /// The switch travels as a four-byte unsigned value, 1 for on and 0 for off; no reply data is
    /// expected.
    /// </summary>
    public bool SetEnabled(bool enabled) =>
        DriverDevice.Call(PreventionIoctl.DevicePath, PreventionIoctl.SetEnabled, BitConverter.GetBytes(enabled ? 1u : 0u), 0, write: true) is not null;

    public bool Heartbeat() => DriverDevice.Call(PreventionIoctl.DevicePath, PreventionIoctl.Heartbeat, null, 0, write: true) is not null;

    public bool ClearAll() => DriverDevice.Call(PreventionIoctl.DevicePath, PreventionIoctl.ClearAll, null, 0, write: true) is not null;

    public bool CommitBatch(IReadOnlyList<PreventionFilterSpec> adds, IReadOnlyList<PreventionFilterSpec> removes)
    {
        using var handle = DriverDevice.Open(PreventionIoctl.DevicePath, write: true, out _);
        // A missing handle or a refused Begin returns false before anything is staged, and no
        // Abort is sent.
        if (handle is null || DriverDevice.Control(handle, PreventionIoctl.Begin, null, 0) is null) return false;
        // Adds are staged before removes, one Stage request each; with both lists empty the
        // transaction is just Begin then Commit.
        var ops = adds.Select(s => (PreventionIoctl.OpAdd, s)).Concat(removes.Select(s => (PreventionIoctl.OpRemove, s)));
        foreach (var (op, spec) in ops)
        {
            byte[] input = DriverDevice.ToBytes(new PreventionStageOp { OpType = op, Spec = spec });
            if (DriverDevice.Control(handle, PreventionIoctl.Stage, input, 0) is null)
            {
                // Abort's own answer is not checked; the caller only sees false.
                DriverDevice.Control(handle, PreventionIoctl.Abort, null, 0);
                return false;
            }
        }
        // The batch result rests on Commit alone; the using declaration closes the handle on every
        // return path.
        return DriverDevice.Control(handle, PreventionIoctl.Commit, null, 0) is not null;
    }
}
