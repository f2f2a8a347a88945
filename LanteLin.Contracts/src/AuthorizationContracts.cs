namespace LanteLin.Contracts;

/// <summary>Estado de autorización para mostrar en GUI/CLI.</summary>
public sealed record AuthorizationStatusDto(
    bool Configured,
    bool KdfCompatible,
    long CredentialGeneration,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? ChangedUtc,
    bool LockedOut,
    DateTimeOffset? RetryAfterUtc,
    bool StorageHealthy,
    string Message);

/// <summary>Solicitud de estado de autorización.</summary>
public sealed record GetAuthorizationStatusRequest();

/// <summary>Respuesta de estado de autorización.</summary>
public sealed record GetAuthorizationStatusResponse(
    AuthorizationStatusDto Status);

/// <summary>Solicitud para configurar la contraseña inicial.</summary>
public sealed record ConfigureAuthorizationPasswordRequest(
    string NewPassword)
{
    /// <summary>
    /// Replaces the compiler-generated record printer, so ToString and logging show a fixed mask
    /// instead of the password; returning true tells the record ToString that members were written.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("NewPassword = ***");
        return true;
    }
}
