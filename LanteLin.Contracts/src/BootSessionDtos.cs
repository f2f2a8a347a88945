/*
 * Immutable records for asking about boot-time status and boot-session history; both requests
 * carry no fields, and each response wraps its result.
 */
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

/// <summary>
/// The two boolean flags record driver and callback state at the first check only, not as it
/// changed later.
/// </summary>
public sealed record BootSessionEvidenceDto(
    string BootSessionId,
    DateTimeOffset SystemBootTimeUtc,
    DateTimeOffset FirstObservedUtc,
    BootStartMode StartMode,
    bool DriverAvailableAtFirstCheck,
    bool CallbackActiveAtFirstCheck,
    string Note);

public sealed record GetBootTimeStatusRequest();

public sealed record GetBootTimeStatusResponse(BootTimeStatusDto Status);

public sealed record GetBootSessionHistoryRequest();

public sealed record GetBootSessionHistoryResponse(IReadOnlyList<BootSessionEvidenceDto> Sessions);
