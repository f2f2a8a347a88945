using LanteLin.Core.Licensing.V2;
using LanteLin.Contracts;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>
/// Deriva la <see cref="License"/> de <see cref="CertificateOutcome"/>
/// del contrato 2.0: la frontera de invalidez de confianza y por ende de
/// inocuización es el estado de identidad de la instalación y nada más
/// (ADR 0003). El daemon no deriva ningún origen: lee los bytes del
/// repositorio que la línea configuró (ADR 0001).
/// </summary>
public sealed class SignedCertificateLicenseProvider : ILicenseProvider
{
    private readonly ICertificateStore _store;
    private readonly ICertificateVerifierV2 _verifier;
    private readonly IInstallationIdProvider _installationId;
    private readonly Func<DateTimeOffset> _now;

    public SignedCertificateLicenseProvider(
        ICertificateStore store,
        ICertificateVerifierV2 verifier,
        IInstallationIdProvider installationId,
        Func<DateTimeOffset>? now = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _installationId = installationId ?? throw new ArgumentNullException(nameof(installationId));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public License GetCurrentLicense()
    {
        // Only IO and access errors are caught here; any other exception from the store
        // propagates.
        byte[]? bytes;
        try
        {
            bytes = _store.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If store can't load (IO/Access errors) we said we don't have a license in our hands —> treated as unavailable.
            return Unavailable();
        }

        // Null and empty are distinct: null means nothing stored yet (first start), an empty array
        // means a stored but empty certificate.
        if (bytes == null)
            // Nada guardado todavía: periodo de gracia de primer arranque,
            // inventario cuenta pero no sustraer contenido (ADR 0003).
            return Established(Edition.New, LicenseStatus.Inactive);

        if (bytes.Length == 0)
            // Hay repositorio pero vacío: autorizado ausente/inválido,
            // que la línea acota a Expired/Rejected (ADR 0003).
            return Established(Edition.New, LicenseStatus.Rejected);

        // Identity is observed on every call rather than cached, so a changed salt or attribute
        // set is seen immediately.
        var installation = InstallationIdentityObservation.Observe(_installationId);
        // Time is taken once and passed in, so expiry is judged against a single instant; tests
        // can inject a fixed clock.
        var result = _verifier.Verify(bytes, installation, _now());

        return result.Outcome switch
        {
            CertificateOutcome.Valid =>
                Established(MapEdition(result.Edition), LicenseStatus.Active, result.ExpiresAt),
            CertificateOutcome.Expired =>
                Established(Edition.New, LicenseStatus.Expired, result.ExpiresAt),
            // No derivamos estado: el gardián escoge la postura segura.
            CertificateOutcome.InstallationIdentityUnavailable =>
                Unavailable(),
            _ =>
                // Untrusted, FormatVersionUnsupported, Corrupt, InstallationMismatch.
                Established(Edition.New, LicenseStatus.Rejected)
        };
    }

    /// <summary>
    /// Any unrecognised or unspecified certificate edition maps to Edition.New rather than failing.
    /// </summary>
    private static Edition MapEdition(CertificateEdition edition) => edition switch
    {
        CertificateEdition.Standard => Edition.Standard,
        CertificateEdition.Advanced => Edition.Advanced,
        CertificateEdition.Enterprise => Edition.Enterprise,
        _ => Edition.New
    };

    private static License Established(Edition edition, LicenseStatus status, DateTimeOffset? expiresAt = null) =>
        new(edition, status, expiresAt, LicenseObservationState.Established);

    private static License Unavailable() =>
        new(Edition.New, LicenseStatus.Inactive, null, LicenseObservationState.Unavailable);
}
