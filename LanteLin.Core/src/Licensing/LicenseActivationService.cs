/*
 * Manages licence activation on this installation. Each entry point observes the installation
 * identity afresh. Offline import and online activation both end in VerifyAndStore, which writes
 * to the store only when the verifier accepts the document for that identity at the current time.
 * Responses that report state carry a status freshly built from the licence provider. Only
 * ActivateOnlineAsync awaits work; the other commands compute their answer synchronously and wrap
 * it in a completed task.
 */
using System.Security.Cryptography;
using System.Text;
using LanteLin.Contracts;
using LanteLin.Core.Licensing.V2;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>
/// Activation on this installation (PREP-09): offline request and certificate import, deactivation,
/// and online activation through the licensing endpoint. Every certificate, wherever it comes from,
/// is verified against this installation's identity before it is stored; nothing is stored that the
/// verifier does not report Valid. No private key lives on the desktop.
/// </summary>
public sealed class LicenseActivationService : ILicenseActivationCommandHandler
{
    private readonly ILicenseProvider _provider;
    private readonly IInstallationIdProvider _installationId;
    private readonly ICertificateStore _store;
    private readonly ICertificateVerifierV2 _verifier;
    private readonly string _productVersion;
    private readonly string? _productMarker;
    /// <summary>
    /// Sends an activation request and returns the issued response; when it is null, online
    /// activation answers with a failure.
    /// </summary>
    private readonly Func<ActivationRequestV2, CancellationToken, Task<ActivationResponseV2>>? _onlineActivator;
    /// <summary>
    /// Clock for request timestamps and for the verification time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    public LicenseActivationService(
        ILicenseProvider provider,
        IInstallationIdProvider installationId,
        ICertificateStore store,
        ICertificateVerifierV2 verifier,
        string productVersion,
        string? productMarker = null,
        Func<ActivationRequestV2, CancellationToken, Task<ActivationResponseV2>>? onlineActivator = null,
        Func<DateTimeOffset>? now = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _installationId = installationId ?? throw new ArgumentNullException(nameof(installationId));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        // A null version is sent as "0.0.0" in requests.
        _productVersion = productVersion ?? "0.0.0";
        _productMarker = productMarker;
        _onlineActivator = onlineActivator;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The activation status as the licence provider sees it now.</summary>
    public ActivationStatusDto CurrentStatus()
    {
        License license = _provider.GetCurrentLicense();
        var identity = InstallationIdentityObservation.Observe(_installationId);
        // An identity that cannot be established is reported as an empty string rather than
        // failing the status call.
        string installationId = identity.IsEstablished ? identity.Id : string.Empty;
        // A grace period counts as activated and shows as the "Active" state below. An Unavailable
        // observation overrides the status for state and summary only, while edition, status and
        // expiry still pass through. An expiry is printed as yyyy-MM-dd.
        bool activated = license.Status is LicenseStatus.Active or LicenseStatus.GracePeriod;

        (string state, string summary) = license.ObservationState == LicenseObservationState.Unavailable
            ? ("Unavailable", "The licence state could not be read on this device.")
            : license.Status switch
            {
                LicenseStatus.Active or LicenseStatus.GracePeriod => ("Active",
                    license.ExpiresAt is { } until
                        ? $"Activated on this device until {until:yyyy-MM-dd}."
                        : "Activated on this device."),
                LicenseStatus.Expired => ("Expired", "The licence has expired. Renew and activate again."),
                LicenseStatus.Rejected => ("Invalid", "The stored certificate could not be verified on this device."),
                _ => ("NotActivated", "Not activated."),
            };

        return new ActivationStatusDto(
            license.Edition, license.Status, license.ExpiresAt, installationId, activated, state, summary,
            license.ObservationState);
    }

    public Task<GetActivationStatusResponse> GetStatusAsync(GetActivationStatusRequest request, CancellationToken ct)
        => Task.FromResult(new GetActivationStatusResponse(CurrentStatus()));

    public Task<GenerateOfflineActivationRequestResponse> GenerateOfflineRequestAsync(
        GenerateOfflineActivationRequestRequest request, CancellationToken ct)
    {
        // Without an established identity no request file is produced, and the cause is passed
        // back to the caller.
        var identity = InstallationIdentityObservation.Observe(_installationId);
        if (!identity.IsEstablished)
            return Task.FromResult(new GenerateOfflineActivationRequestResponse(
                false, "The installation identity could not be established: " + identity.Cause, null, null));

        // Each request gets a new nonce and the current time, so two requests from the same
        // installation differ.
        var file = new ActivationRequestFile(
            identity.Id, _productVersion, Environment.MachineName, NewNonce(), _now(), _productMarker);
        return Task.FromResult(new GenerateOfflineActivationRequestResponse(
            true, null, ActivationRequestCodec.WriteRequest(file), "activation-request.vgreq"));
    }

    public Task<ImportActivationCertificateResponse> ImportCertificateAsync(
        ImportActivationCertificateRequest request, CancellationToken ct)
    {
        // A null request and whitespace-only content are both refused before anything is verified
        // or stored.
        if (string.IsNullOrWhiteSpace(request?.CertificateContent))
            return Task.FromResult(new ImportActivationCertificateResponse(false, "No certificate was provided.", CurrentStatus()));

        // Surrounding whitespace is trimmed before the text is encoded as UTF-8 and verified.
        string? error = VerifyAndStore(Encoding.UTF8.GetBytes(request.CertificateContent.Trim()));
        return Task.FromResult(new ImportActivationCertificateResponse(error is null, error, CurrentStatus()));
    }

    public Task<GenerateDeactivationRequestResponse> GenerateDeactivationRequestAsync(
        GenerateDeactivationRequestRequest request, CancellationToken ct)
    {
        var document = _store.Load();
        // A missing, empty or unparsable stored document all give the same "no licence" answer.
        if (document is null || document.Length == 0
            || !CertificateCodecV2.TryReadSigned(document, out var signed, out _) || signed is null)
            return Task.FromResult(new GenerateDeactivationRequestResponse(false, "No licence is installed on this device.", null, null));

        var identity = InstallationIdentityObservation.Observe(_installationId);
        // Uses the live identity when it can be established, and otherwise the installation id
        // recorded in the stored certificate.
        var file = new DeactivationRequestFile(
            signed.Members["licenseId"], identity.IsEstablished ? identity.Id : signed.Members["installationId"],
            NewNonce(), _now());
        return Task.FromResult(new GenerateDeactivationRequestResponse(
            true, null, ActivationRequestCodec.WriteDeactivation(file), "deactivation-request.vgreq"));
    }

    /// <summary>Removes the licence from this device only; it does not free a seat.</summary>
    public Task<DeactivateResponse> DeactivateAsync(DeactivateRequest request, CancellationToken ct)
    {
        // Clears whatever was stored and reports success; the returned status is read after the
        // clear.
        _store.Clear();
        return Task.FromResult(new DeactivateResponse(true, null, CurrentStatus()));
    }

    public async Task<ActivateOnlineResponse> ActivateOnlineAsync(ActivateOnlineRequest request, CancellationToken ct)
    {
        // Checks run in this order: configuration, key, identity, then the network call. So
        // nothing is sent without a key and an established identity.
        if (_onlineActivator is null)
            return new ActivateOnlineResponse(false, "Online activation is not configured.", null, CurrentStatus());
        if (string.IsNullOrWhiteSpace(request?.LicenseKey))
            return new ActivateOnlineResponse(false, "Enter a licence key.", null, CurrentStatus());

        var identity = InstallationIdentityObservation.Observe(_installationId);
        if (!identity.IsEstablished)
            return new ActivateOnlineResponse(false,
                "The installation identity could not be established: " + identity.Cause, null, CurrentStatus());

        ActivationResponseV2 response;
        try
        {
            response = await _onlineActivator(new ActivationRequestV2(
                request.LicenseKey.Trim(), identity.Id, _productVersion,
                string.IsNullOrWhiteSpace(request.DeviceName) ? Environment.MachineName : request.DeviceName.Trim()),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ActivateOnlineResponse(false, "The licensing service could not be reached: " + ex.Message, null, CurrentStatus());
        }

        // A null response, one not issued, or one without a document fails with the server's error
        // code when present, and passes the seats remaining through.
        if (response is null || !response.Issued || response.CertificateDocument is not { Length: > 0 } document)
            return new ActivateOnlineResponse(false, response?.ErrorCode ?? "The licence key was not accepted.",
                response?.SeatsRemaining, CurrentStatus());

        // A server-issued document is verified locally exactly like an imported one before it is
        // stored.
        string? error = VerifyAndStore(document);
        return new ActivateOnlineResponse(error is null, error, response.SeatsRemaining, CurrentStatus());
    }

    /// <summary>
    /// Stores the document only when it verifies Valid against this installation now; returns the
    /// refusal reason otherwise.
    /// </summary>
    private string? VerifyAndStore(byte[] document)
    {
        // The identity is observed again here and handed to the verifier with the current time.
        // The store is written only when the result is valid and left untouched otherwise.
        var identity = InstallationIdentityObservation.Observe(_installationId);
        var result = _verifier.Verify(document, identity, _now());
        if (!result.IsValid)
            return "The certificate was rejected: " + result.Reason;
        _store.Save(document);
        return null;
    }

    /// <summary>
    /// 16 bytes from the cryptographic random generator, written as 32 lowercase hex characters.
    /// </summary>
    private static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
