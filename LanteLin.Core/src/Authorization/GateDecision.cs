using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

// Compatible with existing reject callers: Rejected/ReasonCode/Message are still the
// first three positional members. WasProtectedAuthorized + CorrelationId support the
// explicit-authorization wrapper (US-015).
public sealed record GateDecision(
    bool Rejected,
    string ReasonCode,
    string Message,
    bool WasProtectedAuthorized = false,
    string? CorrelationId = null,
    ProtectedOperationId Operation = ProtectedOperationId.Unspecified,
    string? TargetHash = null,
    // When set, the rejection can be resolved by entering the authorization password.
    AuthorizationRequiredDto? Requirement = null)
{
    /// <summary>
    /// Pass with the operation and target hash the wrapper needs to record the authorized command.
    /// </summary>
    public static GateDecision PassProtected(string correlationId, ProtectedOperationId op, string targetHash)
        => new(false, string.Empty, string.Empty, true, correlationId, op, targetHash);

    /// <summary>
    /// Plain rejection that carries no requirement, so the password prompt is never offered.
    /// </summary>
    public static GateDecision Reject(string reasonCode, string message)
        => new(true, reasonCode, message);

    /// <summary>
    /// Rejection whose expected outcome is "enter the authorization password".
    /// Token failures keep plain <see cref="Reject"/>: a prompt that can never
    /// succeed would be a dead end.
    /// </summary>
    public static GateDecision RejectWithRequirement(string reasonCode, string message, AuthorizationRequiredDto requirement)
        => new(true, reasonCode, message, false, null, ProtectedOperationId.Unspecified, null, requirement);

    /// <summary>
    /// Shared instance for an unprotected pass; as a record it is immutable, so sharing is
    /// harmless.
    /// </summary>
    public static readonly GateDecision Pass = new(false, string.Empty, string.Empty);
}
