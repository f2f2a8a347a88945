using System.Text.Json;

namespace LanteLin.Contracts;

/// <summary>GetActivationStatus — sin campos.</summary>
public sealed record GetActivationStatusRequest();

/// <summary>GetActivationStatus — estado de licencia actual.</summary>
public sealed record GetActivationStatusResponse(ActivationStatusDto Status);

/// <summary>GenerateOfflineActivationRequest — generar solicitud offline.</summary>
public sealed record GenerateOfflineActivationRequestRequest();
/// <summary>
/// Ok tells whether generation succeeded; only the nullable fields let a failure carry Error while
/// the file content and suggested name stay empty.
/// </summary>
public sealed record GenerateOfflineActivationRequestResponse(
    bool Ok,
    string? Error,
    string? RequestFileContent,
    string? SuggestedFileName);

/// <summary>ImportCertificate — importar contenido del certificado.</summary>
public sealed record ImportActivationCertificateRequest(string CertificateContent);
/// <summary>
/// Status is nullable, so a failed import can return Error without any activation status.
/// </summary>
public sealed record ImportActivationCertificateResponse(
    bool Ok,
    string? Error,
    ActivationStatusDto? Status);

/// <summary>GenerateDeactivationRequest — generar solicitud de desactivación offline.</summary>
public sealed record GenerateDeactivationRequestRequest();
/// <summary>
/// Same shape as the offline activation response, so both request files can be saved the same way.
/// </summary>
public sealed record GenerateDeactivationRequestResponse(
    bool Ok,
    string? Error,
    string? RequestFileContent,
    string? SuggestedFileName);

/// <summary>Deactivate — desactivar licencia.</summary>
public sealed record DeactivateRequest();
/// <summary>
/// Status stays nullable, so a failed deactivation can come back without a status.
/// </summary>
public sealed record DeactivateResponse(bool Ok, string? Error, ActivationStatusDto? Status);

/// <summary>ActivateOnline — activación en línea.</summary>
public sealed record ActivateOnlineRequest(string? LicenseKey, string? DeviceName);
