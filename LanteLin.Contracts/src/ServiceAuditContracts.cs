/*
 * Records for a service audit: an empty request is answered by a list of service items and an
 * integer Concerns total.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>One Windows service, with a Concern flag.</summary>
public sealed record ServiceAuditItemDto(
    string Name,
    string DisplayName,
    string Status,
    string StartType,
    string Category,
    bool Concern);

/// <summary>
/// Has no fields, so every request is the same.
/// </summary>
public sealed record GetServiceAuditRequest;

public sealed record GetServiceAuditResponse(
    IReadOnlyList<ServiceAuditItemDto> Services,
    int Concerns);
