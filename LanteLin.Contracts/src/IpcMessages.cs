/*
 * Immutable request and response records for reading realtime status and the remediation center,
 * and for completing or ignoring a remediation item by its id; records compare by value.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record GetRealtimeStatusResponse(RealtimeStatusDto Status);

public sealed record RemediationItemDto(
    string Id,
    string Source,
    string Severity,
    int Priority,
    string Title,
    string Detail,
    string Recommendation,
    string Status);

/// <summary>
/// OpenCount is stored separately from Open, and nothing here keeps it equal to Open.Count.
/// </summary>
public sealed record RemediationCenterDto(
    IReadOnlyList<RemediationItemDto> Open,
    IReadOnlyList<RemediationItemDto> Completed,
    IReadOnlyList<RemediationItemDto> Ignored,
    int OpenCount);

/// <summary>
/// No parameters, so every instance compares equal.
/// </summary>
public sealed record GetRemediationCenterRequest();

public sealed record GetRemediationCenterResponse(RemediationCenterDto Remediation);

public sealed record CompleteRemediationRequest(string ActionId);

public sealed record CompleteRemediationResponse(bool Success);

public sealed record IgnoreRemediationRequest(string ActionId);

public sealed record IgnoreRemediationResponse(bool Success);

/// <summary>
/// A field label paired with its value, both kept as strings.
/// </summary>
public sealed record ReportRowDto(string Field, string Value);
