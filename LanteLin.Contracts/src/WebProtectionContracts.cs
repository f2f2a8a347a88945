/*
 * Immutable request and response records for web protection: reading, adding to and removing from
 * a domain allowlist, fetching audit history, and recording an override for a URL with a risk
 * level.
 */
namespace LanteLin.Contracts;

public sealed record WebAllowlistDto(IReadOnlyList<string> Domains);
public sealed record GetWebAllowlistRequest;
public sealed record GetWebAllowlistResponse(WebAllowlistDto Allowlist);
public sealed record AddWebAllowlistRequest(string Domain);
public sealed record AddWebAllowlistResponse(bool Success, WebAllowlistDto Allowlist, string? Error);
public sealed record RemoveWebAllowlistRequest(string Domain);
public sealed record RemoveWebAllowlistResponse(bool Success, WebAllowlistDto Allowlist);
public sealed record WebProtectionAuditItemDto(DateTimeOffset TimestampUtc, string Action, string RiskLevel, string Host, string Detail);
/// <summary>
/// Max defaults to 100 when the caller omits it.
/// </summary>
public sealed record GetWebProtectionHistoryRequest(int Max = 100);
public sealed record GetWebProtectionHistoryResponse(IReadOnlyList<WebProtectionAuditItemDto> Items);
public sealed record RecordWebOverrideRequest(string Url, string RiskLevel);
