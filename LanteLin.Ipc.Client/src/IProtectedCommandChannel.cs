using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// The outcome of one protected send. A failure is returned, not thrown; when the failure payload
/// is an authorization request, <see cref="Required"/> carries it.
/// </summary>
public sealed record ProtectedSendResult(
    bool Success,
    string? Error,
    string? PayloadJson,
    AuthorizationRequiredDto? Required);

/// <summary>
/// Sends an already-serialized command, optionally with an authorization token, for the commands
/// the service may guard behind the protection password.
/// </summary>
public interface IProtectedCommandChannel
{
    Task<ProtectedSendResult> SendAsync(IpcCommand command, string? payloadJson, string? authorizationTokenId, CancellationToken cancellationToken);
}
