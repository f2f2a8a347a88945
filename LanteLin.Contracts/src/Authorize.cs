/*
 * Immutable request and response records for authorizing a requirement by password and for an
 * administrator reset of authorization.
 */
using System;

namespace LanteLin.Contracts
{
    public sealed record AuthorizeRequirementRequest(string RequirementId, string Password);

    /// <summary>
    /// TokenId, ExpiresUtc and Message are nullable.
    /// </summary>
    public sealed record AuthorizeRequirementResponse(bool Authorized, string? TokenId, DateTimeOffset? ExpiresUtc, string? Message);

    public sealed record AdminResetAuthorizationRequest();

    public sealed record AdminResetAuthorizationResponse(bool Success, string Message);
}
