using LanteLin.Core.Update;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.Update;

/// <summary>
/// The publisher-identity gate on a staged package: WinVerifyTrust must trust its Authenticode
/// signature. Off Windows the gate is Unavailable.
/// </summary>
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    public AuthenticodeState Verify(string packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
            return AuthenticodeState.NotYetEstablished;
        return WinTrust.Verify(packagePath) switch
        {
            null => AuthenticodeState.Unavailable,
            WinTrust.Success => AuthenticodeState.Verified,
            _ => AuthenticodeState.NotYetEstablished,
        };
    }
}
