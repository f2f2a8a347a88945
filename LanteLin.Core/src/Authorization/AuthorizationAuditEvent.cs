namespace LanteLin.Core.Authorization;

/// <summary>
/// A single authorization decision stored in the audit log.
///
/// Audit entries record the outcome of an authorization request, which
/// caller made the request, and which operation was targeted.
///
/// Policy: No secrets are stored in this record.
/// </summary>
public sealed record AuthorizationAuditEvent(
    string EventId,                   // GUID, generated at creation time
    int FormatVersion,                // For forward-compatible parsing
    DateTimeOffset TimestampUtc,
    string EventType,                 // e.g. "vault_auth_success", "vault_auth_failure"
    string Outcome,                   // "success" | "failure" | "denied" | "locked_out"
    Contracts.ProtectedOperationId OperationId,
    string? CallerSid,
    string? CallerDisplayName,
    bool IsElevatedAdministrator,
    int ClientProcessId,
    string? ConnectionId,
    string? TargetSummary,            // What was requested? e.g. "query_protection_healthy"
    string? ReasonCode,               // e.g. "pin_invalid", "lockout_active", "caller_denied"
    long CredentialGeneration,        // Which generation was active when the decision was made
    string? ServiceInstanceId,
    string? CorrelationId)            // Links related events in the same logical request
{
    /// <summary>
    /// Raise this only when the record's shape changes, so that readers of stored entries can tell
    /// the old layout from the new one.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Factory for building the common audit shape.</summary>
    public static AuthorizationAuditEvent Create(
        string eventType,
        string outcome,
        string? reasonCode,
        Contracts.ProtectedOperationId operation,
        AuthenticatedCallerContext? caller,
        long credentialGeneration,
        string? serviceInstanceId,
        string? correlationId,
        DateTimeOffset nowUtc,
        string? targetSummary = null)
    {
        // Every field is a fresh copy, and EventId is a new 32-hex-digit GUID with no dashes ("N"
        // format), so two decisions never share an id. Use CorrelationId to link events in one
        // request.
        return new AuthorizationAuditEvent(
            EventId: Guid.NewGuid().ToString("N"),
            FormatVersion: CurrentFormatVersion,
            TimestampUtc: nowUtc,
            EventType: eventType,
            Outcome: outcome,
            OperationId: operation,
            CallerSid: caller?.UserSid,
            CallerDisplayName: caller?.UserName,
            IsElevatedAdministrator: caller?.IsElevatedAdministrator ?? false,
            ClientProcessId: caller?.ClientProcessId ?? 0,
            ConnectionId: caller?.ConnectionId,
            TargetSummary: targetSummary,
            ReasonCode: reasonCode,
            CredentialGeneration: credentialGeneration,
            ServiceInstanceId: serviceInstanceId,
            CorrelationId: correlationId);
    }
}
