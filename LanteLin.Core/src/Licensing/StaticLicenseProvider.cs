using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>
/// Un <see cref="ILicenseProvider"/> simple que devuelve siempre la misma <see cref="License"/>: pensado para
/// pruebas unitarias y para el runtime del daemon, que NUNCA fabrica una licencia propia y siempre devuelve la
/// que le entregó su proceso creador. La firma/validación criptográfica real es un proveedor separado (p.ej. el
/// que verifique un certificado firmado); no vive aquí.
/// </summary>
public sealed class StaticLicenseProvider : ILicenseProvider
{
    /// <summary>
    /// Built once in the constructor, so every call returns the same instance and the observation
    /// state is always Established, never Unavailable.
    /// </summary>
    private readonly License _license;

    /// <summary>
    /// Construye la licencia fija con el estado de observación establecido.
    /// </summary>
    public StaticLicenseProvider(
        Edition edition = Edition.Standard,
        LicenseStatus status = LicenseStatus.Active,
        DateTimeOffset? expiresAt = null
    ) => _license = new License(edition, status, expiresAt, LicenseObservationState.Established);

    /// <summary>Devuelve la misma licencia fija con la que se construyó.</summary>
    public License GetCurrentLicense() => _license;
}
