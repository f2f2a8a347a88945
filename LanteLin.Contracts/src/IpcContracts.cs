/*
 * Immutable records sent as IPC messages: a path-based email scan request and its result, a
 * parameterless mail history query that returns audit entries, and per-file and per-link verdicts
 * from messaging channel scans.
 */
using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

// -------------------------------------------------------------------------
// Email scanner IPC (mail message)
// -------------------------------------------------------------------------

public sealed record ScanEmailRequest(string Path);

public sealed record ScanEmailResponse(EmailScanResultDto Result);

public sealed record MailAuditEntryDto(
    string Id,
    DateTimeOffset TimestampUtc,
    string Subject,
    string From,
    EmailThreatLevel Level,
    int SpamScore,
    int MaliciousAttachments,
    int HighRiskUrls);

/// <summary>
/// Carries no fields, so all instances compare equal; only its type signals the query.
/// </summary>
public sealed record GetMailHistoryRequest();

public sealed record GetMailHistoryResponse(IReadOnlyList<MailAuditEntryDto> Entries);

// -------------------------------------------------------------------------
// Messaging channel scan
// -------------------------------------------------------------------------

public sealed record CommPlatformDto(string Name, string Domains, string Protection);

public sealed record ChannelFileScanResultDto(
    string FileName,
    EmailThreatLevel Level,
    string Outcome,
    string ThreatName,
    ThreatCategory Category,
    string Engine,
    string Summary);

/// <summary>
/// Uses the same EmailThreatLevel type as file scan results and mail audit entries.
/// </summary>
public sealed record ChannelLinkResultDto(
    string Url,
    EmailThreatLevel Level,
    string Risk,
    string Action,
    string Recommendation);
