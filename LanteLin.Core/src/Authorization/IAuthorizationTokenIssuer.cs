using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// One-shot authorization tokens bound to an operation, a target hash, a caller and the credential
/// generation.
/// </summary>
public interface IAuthorizationTokenIssuer
{
    AuthorizationTokenGrant Issue(ProtectedOperationId op, string targetHash, string callerIdentity, long credentialGeneration, string? correlationId = null);
    bool Activate(string tokenId);
    void Invalidate(string tokenId);
    AuthorizationRedemption? Redeem(string tokenId, ProtectedOperationId op, string targetHash, string callerIdentity, long credentialGeneration);
    void InvalidateAll();
}
