/*
 * Runs a fixed sequence of platform and driver checks and returns the recorded steps together with
 * the first failing reason. Platform checks come from IPlatformEnvironment and device queries from
 * IKernelDriverClient. The device is asked for availability, version, health and event statistics
 * in that order, and each query runs only after the earlier checks passed. The driver version and
 * ABI are set once the version query succeeds, so a result that fails at Abi or later still
 * carries them.
 */
using LanteLin.Contracts;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>Capability-gate evidence and result, with the driver's version and ABI when read.</summary>
public sealed record KernelCapabilityGateResult(
    bool Established,
    DriverReasonCode Reason,
    IReadOnlyList<DriverGateStepDto> Steps,
    string? DriverVersion,
    uint? AbiVersion);

/// <summary>
/// Establishes that the platform and the running driver can serve evidence, one recorded step
/// each: supported OS, Secure Boot, HVCI, the device answering, its contract version, its health
/// and its event channel. The first failing step ends the evaluation with its reason.
/// </summary>
public sealed class KernelCapabilityGate
{
    private const string Phase = "Capability";

    private readonly IKernelDriverClient _client;
    private readonly IPlatformEnvironment _platform;

    public KernelCapabilityGate(IKernelDriverClient client, IPlatformEnvironment platform)
    {
        _client = client;
        _platform = platform;
    }

    public KernelCapabilityGateResult Evaluate()
    {
        var steps = new List<DriverGateStepDto>();
        string? driverVersion = null;
        uint? abiVersion = null;

        // Records a step numbered from one by the list's current count, with Ok when the check
        // held and the given failure otherwise, then returns the check so each caller can stop on
        // false.
        bool Check(string name, DriverReasonCode failure, bool passed)
        {
            steps.Add(KernelIdentityGate.Step(steps.Count + 1, name, passed ? DriverReasonCode.Ok : failure, Phase));
            return passed;
        }

        // Established is derived from the reason, so only a final Ok marks the gate established;
        // the step list is passed on as it is, not copied.
        KernelCapabilityGateResult Result(DriverReasonCode reason) =>
            new(reason == DriverReasonCode.Ok, reason, steps, driverVersion, abiVersion);

        if (!Check("OperatingSystem", DriverReasonCode.OsNotSupported, _platform.IsSupportedOs(out _))) return Result(DriverReasonCode.OsNotSupported);
        if (!Check("SecureBoot", DriverReasonCode.SecureBootOff, _platform.IsSecureBootEnabled())) return Result(DriverReasonCode.SecureBootOff);
        if (!Check("Hvci", DriverReasonCode.HvciOff, _platform.IsHvciRunning())) return Result(DriverReasonCode.HvciOff);

        // Any availability other than the three named values, including Error, is reported as a
        // failed device query.
        DriverReasonCode deviceReason = _client.GetAvailability() switch
        {
            KernelDriverAvailability.Available => DriverReasonCode.Ok,
            KernelDriverAvailability.NotLoaded => DriverReasonCode.DeviceNotPresent,
            KernelDriverAvailability.AccessDenied => DriverReasonCode.DeviceAccessDenied,
            _ => DriverReasonCode.DeviceQueryFailed,
        };
        if (!Check("Device", deviceReason, deviceReason == DriverReasonCode.Ok)) return Result(deviceReason);

        KernelVersion? version = _client.GetVersion();
        if (!Check("Version", DriverReasonCode.DeviceQueryFailed, version is not null)) return Result(DriverReasonCode.DeviceQueryFailed);
        // Reached only after the Version step passed, so Value is present; DriverMajor 2 and
        // DriverMinor 5 give "2.5".
        driverVersion = $"{version!.Value.DriverMajor}.{version.Value.DriverMinor}";
        abiVersion = version.Value.ProtocolVersion;
        if (!Check("Abi", DriverReasonCode.AbiMismatch, version.Value.ProtocolVersion == KernelIoctl.ContractVersion))
            return Result(DriverReasonCode.AbiMismatch);

        KernelHealth? health = _client.GetHealth();
        // A missing health reply counts the same as a reported state other than healthy.
        if (!Check("Health", DriverReasonCode.HealthUnhealthy, health is not null && health.Value.State == KernelIoctl.StateHealthy))
            return Result(DriverReasonCode.HealthUnhealthy);

        // Only the presence of an event-statistics reply is checked; its counters are not
        // inspected.
        if (!Check("EventChannel", DriverReasonCode.CapabilityMissing, _client.GetEventStats() is not null))
            return Result(DriverReasonCode.CapabilityMissing);

        return Result(DriverReasonCode.Ok);
    }
}
