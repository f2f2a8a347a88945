using System.Collections.Generic;

namespace LanteLin.Contracts;

// One physical disk, as SMART and the controller report it.
public sealed record DiskHealthDto(
    string Model,
    string Status,
    bool PredictiveFailure,
    long SizeGb);

// Whether a battery is present and how healthy it is.
public sealed record BatteryHealthDto(
    bool Present,
    int ChargePercent,
    int WearPercent,
    string Status);

// How loaded the machine is right now.
public sealed record PerformanceHealthDto(
    int CpuLoadPercent,
    int RamUsedPercent,
    int SystemDriveFreePercent);

// The whole picture: a 0-100 score, a plain rating, and each piece behind it.
public sealed record DeviceHealthDto(
    int Score,
    string Rating,
    IReadOnlyList<DiskHealthDto> Disks,
    BatteryHealthDto? Battery,
    PerformanceHealthDto Performance,
    IReadOnlyList<string> Notes);

// The request asks for nothing specific: the agent reports its own device.
public sealed record GetDeviceHealthRequest;
