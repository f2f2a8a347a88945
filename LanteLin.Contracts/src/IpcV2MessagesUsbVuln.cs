/*
 * Immutable record contracts for setting USB policy, reading USB audit entries, and reporting
 * vulnerability findings and provider status; records compare by value, and optional members
 * default to null or false.
 */
using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record SetUsbPolicyRequest(UsbPolicyDto Policy);
public sealed record SetUsbPolicyResponse(bool Success, UsbPolicyDto Policy);

public sealed record UsbAuditItemDto(
    DateTimeOffset TimestampUtc,
    string Action,
    string Detail);

/// <summary>
/// Max defaults to 100 when omitted; the record itself places no bound on it.
/// </summary>
public sealed record GetUsbAuditRequest(int Max = 100);
public sealed record GetUsbAuditResponse(IReadOnlyList<UsbAuditItemDto> Items);

public sealed record VulnerabilityFinding(
    string Id,
    string Title,
    VulnFindingSeverity Severity,
    VulnFindingCategory Category,
    string? Description = null,
    string? Recommendation = null,
    string? Evidence = null,
    string? CveId = null,
    bool KnownExploited = false);

public sealed record VulnProviderStatus(
    string Provider,
    string State,
    string? Message = null,
    DateTimeOffset? LastSyncUtc = null);
