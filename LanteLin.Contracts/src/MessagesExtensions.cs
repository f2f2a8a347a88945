/*
 * Declares immutable records for turning cloud protection on or off and for reporting an email
 * scan, with per-attachment and per-URL results nested inside the email result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

/// <summary>
/// Endpoint, header name and key default to null, so a request may carry only the two flags.
/// </summary>
public sealed record SetCloudProtectionRequest(
    bool Enabled,
    bool ConsentGranted,
    string? Endpoint = null,
    string? ApiKeyHeaderName = null,
    string? ApiKey = null);

public sealed record SetCloudProtectionResponse(bool Ok, string? Error, CloudProtectionStatusDto Status);

public sealed record EmailAttachmentResultDto(
    string FileName,
    long SizeBytes,
    string Outcome,
    string? ThreatName,
    ThreatCategory Category,
    string? Engine);

public sealed record EmailUrlResultDto(
    string Url,
    string Risk,
    string Action,
    string? Recommendation);

/// <summary>
/// Attachment and URL counts are separate fields stored next to the lists, so whoever builds this
/// record sets both.
/// </summary>
public sealed record EmailScanResultDto(
    string Subject,
    string From,
    DateTimeOffset? DateUtc,
    EmailThreatLevel Level,
    int SpamScore,
    bool IsSpam,
    string? SpamReason,
    int AttachmentCount,
    int MaliciousAttachments,
    int UrlCount,
    int HighRiskUrls,
    IReadOnlyList<EmailAttachmentResultDto> Attachments,
    IReadOnlyList<EmailUrlResultDto> Urls,
    string Summary);
