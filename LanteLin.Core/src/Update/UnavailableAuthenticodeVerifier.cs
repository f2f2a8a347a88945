namespace LanteLin.Core.Update;

/// <summary>
/// <see cref="IAuthenticodeVerifier"/> that never establishes a signature:
/// every package is reported as not yet established.
/// </summary>
public sealed class UnavailableAuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>
    /// Ignores packagePath; every call returns NotYetEstablished.
    /// </summary>
    public AuthenticodeState Verify(string packagePath) => AuthenticodeState.NotYetEstablished;
}
