using LanteLin.Contracts;
using LanteLin.Ipc.Client;

namespace LanteLin.Presentation.Shared;

/// <summary>
/// Runs one protected command to its end: when the service answers that the operation needs the
/// protection password, the caller's prompt is asked once for that round, the password is
/// exchanged for a token and the command is sent again with it.
/// </summary>
public sealed class ProtectedActionCoordinator
{
    private readonly IProtectedCommandChannel _channel;
    private readonly IAuthorizationClient _authorization;

    public ProtectedActionCoordinator(IProtectedCommandChannel channel, IAuthorizationClient authorization)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
    }

    /// <summary>
    /// A null answer from the prompt cancels and returns the service's refusal as it stood; a
    /// refused password ends the ceremony with the service's message.
    /// </summary>
    public async Task<ProtectedSendResult> RunAsync(
        IpcCommand command,
        string payloadJson,
        Func<AuthorizationRequiredDto, CancellationToken, Task<string?>> prompt,
        CancellationToken cancellationToken)
    {
        string? tokenId = null;
        while (true)
        {
            var result = await _channel.SendAsync(command, payloadJson, tokenId, cancellationToken).ConfigureAwait(false);
            if (result.Required is not { RequirementId: { } requirementId } required)
            {
                return result;
            }
            var password = await prompt(required, cancellationToken).ConfigureAwait(false);
            if (password is null)
            {
                return result;
            }
            var authorized = await _authorization.AuthorizeRequirementAsync(requirementId, password, cancellationToken).ConfigureAwait(false);
            if (!authorized.Authorized || authorized.TokenId is null)
            {
                return new ProtectedSendResult(false, authorized.Message ?? "The password was not accepted.", null, null);
            }
            tokenId = authorized.TokenId;
        }
    }
}
