using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// Short-lived (default 5 minutes) independent authorization requirement that brokers
/// the separate "Verify settings password" gate for a protected operation when a caller
/// attempts it without a valid authorization token. Scoped to caller SID+connection
/// binding, target hash, running service instance, and issuance time. Expires on TTL,
/// explicit removal, InvalidateAll (credential CHANGED/ADMIN_RESET, §5.4), or product/
/// server-scope restart.
/// <param name="TargetHash">SHA-256 hex of the deterministic, length-prefixed settings target payload.</param>
/// <param name="CallerBinding">Local trusted caller's SID and named-pipe connection/session binding.</param>
/// <param name="CredentialGeneration">Credential version this requirement was issued against.</param>
public sealed record AuthorizationRequirement(
    string RequirementId,
    ProtectedOperationId Operation,
    string TargetHash,
    string CallerBinding,
    long CredentialGeneration,
    string ServiceInstanceId,
    string OperationDescription,
    DateTimeOffset ExpiresUtc);
