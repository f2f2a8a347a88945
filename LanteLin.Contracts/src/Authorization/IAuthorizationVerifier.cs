namespace LanteLin.Contracts;

/// <summary>
/// The service-side settings-password verifier (PBKDF2): set, remove and verify the password, and report
/// whether one is configured and which credential generation is current.
/// </summary>
public interface IAuthorizationVerifier
{
    bool IsConfigured { get; }

    /// <summary>Rises with every password change or removal, so grants bound to an older one go stale.</summary>
    long CredentialGeneration { get; }

    /// <summary>Null when no password is configured.</summary>
    AuthorizationVerifierInfo? GetInfo();

    bool SetPassword(string newPassword, string? currentPassword);

    bool RemovePassword();

    bool Verify(string password);
}
