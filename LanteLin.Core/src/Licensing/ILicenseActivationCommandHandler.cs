/*
 * Declares the activation commands as asynchronous request and response pairs from the contracts
 * assembly, each taking a cancellation token. In LicenseActivationService only online activation
 * awaits anything; the other commands answer synchronously in a completed task.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>
/// The activation commands: status, offline request and certificate import, deactivation and
/// online activation.
/// </summary>
public interface ILicenseActivationCommandHandler
{
    Task<GetActivationStatusResponse> GetStatusAsync(GetActivationStatusRequest request, CancellationToken ct);
    Task<GenerateOfflineActivationRequestResponse> GenerateOfflineRequestAsync(GenerateOfflineActivationRequestRequest request, CancellationToken ct);
    Task<ImportActivationCertificateResponse> ImportCertificateAsync(ImportActivationCertificateRequest request, CancellationToken ct);
    Task<GenerateDeactivationRequestResponse> GenerateDeactivationRequestAsync(GenerateDeactivationRequestRequest request, CancellationToken ct);
    Task<DeactivateResponse> DeactivateAsync(DeactivateRequest request, CancellationToken ct);
    Task<ActivateOnlineResponse> ActivateOnlineAsync(ActivateOnlineRequest request, CancellationToken ct);
}
