/*
 * Immutable records for fetching the action center: a parameterless request, and a response
 * wrapping the items plus per-severity tallies.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record ActionItemDto(
    string Id,
    string Source,
    string Severity,
    string Title,
    string Detail,
    string Recommendation);

/// <summary>
/// The counts are stored fields set by the builder of the record, not computed from Items here.
/// </summary>
public sealed record ActionCenterDto(
    IReadOnlyList<ActionItemDto> Items,
    int CriticalCount,
    int HighCount,
    int MediumCount,
    int LowCount,
    int InfoCount);

public sealed record GetActionCenterRequest;

public sealed record GetActionCenterResponse(ActionCenterDto ActionCenter);
