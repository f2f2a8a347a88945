/*
 * Wraps a primary license provider and, when the development fallback flag is on, substitutes the
 * development provider's license for a primary license observed as missing. Each call reads the
 * primary first, and the fallback is consulted only after that read.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>Development fallback: when enabled and the primary license is missing, serves the license of the
/// development provider instead.</summary>
public sealed class DevFallbackLicenseProvider : ILicenseProvider
{
    private readonly ILicenseProvider _primary;
    private readonly ILicenseProvider _devFallback;
    private readonly bool _devFallbackEnabled;

    public DevFallbackLicenseProvider(ILicenseProvider primary, ILicenseProvider devFallback, bool devFallbackEnabled)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _devFallback = devFallback ?? throw new ArgumentNullException(nameof(devFallback));
        _devFallbackEnabled = devFallbackEnabled;
    }

    public License GetCurrentLicense()
    {
        License primaryLicense = _primary.GetCurrentLicense();
        // All three conditions must hold: the flag is set, the observation is Missing, and the
        // status is Free or Missing. A primary license with any other status, such as Active, is
        // returned unchanged.
        bool usefallback = _devFallbackEnabled &&
                           primaryLicense.ObservationState == LicenseObservationState.Missing &&
                           primaryLicense.Status is LicenseStatus.Free or LicenseStatus.Missing;

        return usefallback ? _devFallback.GetCurrentLicense() : primaryLicense;
    }
}
