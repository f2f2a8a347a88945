namespace LanteLin.Core.Update;

/// <summary>The publisher-identity gate on a staged package.</summary>
public interface IAuthenticodeVerifier
{
    AuthenticodeState Verify(string packagePath);
}

/// <summary>Result of the publisher-identity gate.</summary>
public enum AuthenticodeState
{
    Verified,
    NotYetEstablished,
    Unavailable,
}
