using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// The check the IPC host runs before every command; a password-authorized change is re-confirmed
/// against the live request and its outcome recorded under the same correlation id.
/// </summary>
public interface IAuthorizationEnforcementGate
{
    Task<GateDecision> EvaluateAsync(IpcRequest request, AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<bool> ReconfirmAsync(IpcRequest request, ProtectedOperationId op, string targetHash, CancellationToken ct);
    Task RecordExecutionAsync(string correlationId, ProtectedOperationId op, bool success, AuthenticatedCallerContext? caller, CancellationToken ct);
}
