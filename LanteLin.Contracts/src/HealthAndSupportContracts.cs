using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// GetDeviceHealth response carrying one device health snapshot.
/// </summary>
public sealed record GetDeviceHealthResponse(DeviceHealthDto Health);

/// <summary>
/// One component's state inside a ProductHealthDto.
/// </summary>
public sealed record ComponentHealthDto(string Component, string State, string Detail);

/// <summary>
/// Product-wide health snapshot.
/// </summary>
public sealed record ProductHealthDto(string Overall, IReadOnlyList<ComponentHealthDto> Components, string ServiceMode, string Version);

/// <summary>
/// GetProductHealth request.
/// </summary>
public sealed record GetProductHealthRequest;

/// <summary>
/// GetProductHealth response carrying one product health snapshot.
/// </summary>
public sealed record GetProductHealthResponse(ProductHealthDto Health);

/// <summary>
/// SupportBundle snapshot.
/// </summary>
public sealed record SupportBundleDto(string FileName, string Content);

/// <summary>
/// GetSupportBundle request.
/// </summary>
public sealed record GetSupportBundleRequest;

/// <summary>
/// GetSupportBundle response carrying one support bundle snapshot.
/// </summary>
public sealed record GetSupportBundleResponse(SupportBundleDto Bundle);

/// <summary>
/// One step of a driver install attempt, surfaced as an additive DTO so the client
/// renders Step / Outcome / ReasonCode directly.
/// </summary>
public sealed record DriverGateStepDto(
    int Step,
    string Name,
    string Phase,
    DriverGateOutcome Outcome,
    string? ReasonCode,
    string? Cause);
