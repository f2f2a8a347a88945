namespace LanteLin.Contracts;

/// <summary>
/// One request on the control pipe. The typed request travels as its own JSON inside <paramref name="PayloadJson"/>
/// (two-level encoding); <paramref name="AuthorizationTokenId"/> names a token granted by AuthorizeOperation for a
/// protected command.
/// </summary>
public sealed record IpcRequest(IpcCommand Command, string? PayloadJson, string? AuthorizationTokenId = null);

/// <summary>
/// The one reply to an <see cref="IpcRequest"/>. On success <paramref name="PayloadJson"/> holds the typed response;
/// on failure it may hold an AuthorizationRequiredDto (a password is required).
/// </summary>
public sealed record IpcResponse(bool Success, string? Error = null, string? PayloadJson = null);

