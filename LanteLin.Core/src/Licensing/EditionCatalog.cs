using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>Modern catalog (ADR-0002): Free/Premium/Business/Founders each map to a fixed capability set,
/// computed at runtime from the license (no signed list). Product code asks <see cref="FeatureGate"/> rather
/// than comparing tiers.</summary>
public sealed class EditionCatalog : IEditionCatalog
{
    /// <summary>The capabilities the modern catalog knows today regardless of tier.</summary>
    private static readonly FeatureId[] RealizedCapabilities =
    [
        FeatureId.RealtimeAntimalware,
        FeatureId.AdvancedDetection,
        FeatureId.QuickScan,
        FeatureId.FullScan,
        FeatureId.Quarantine,
        FeatureId.MaintenanceTempCleanup
    ];

    // Capability set shared by the entitled tiers: the realized set plus the fleet and compliance capabilities;
    // orthogonal to the status gate FeatureGate applies on top.
    private static readonly HashSet<FeatureId> Paid = new(RealizedCapabilities.Concat(
        [
            FeatureId.FleetConsole, FeatureId.PolicyDeployment,
            FeatureId.ComplianceExport
        ]))
    {
        FeatureId.AdvancedDetection
    };

    /// <summary>
    /// Shared empty set returned for Free and any unknown edition, so callers must not modify
    /// returned sets.
    /// </summary>
    private static readonly HashSet<FeatureId> Empty = [];

    public IReadOnlySet<FeatureId> FeaturesFor(Edition edition) =>
        edition switch
        {
            Edition.Premium or Edition.Business or Edition.Founders => Paid,
            _ => Empty
        };
}

/// <summary>The capability gate the product asks: capabilities the license provides while its status is active
/// or in grace. Each call reads the current license.</summary>
public sealed class FeatureGate : IFeatureGate
{
    private readonly ILicenseProvider _provider;
    private readonly IEditionCatalog _catalog;

    public FeatureGate(ILicenseProvider provider, IEditionCatalog catalog)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>
    /// Each property reads the license afresh, so consecutive reads can see different licenses if
    /// it changes in between.
    /// </summary>
    public Edition CurrentEdition => _provider.GetCurrentLicense().Edition;

    public LicenseStatus Status => _provider.GetCurrentLicense().Status;

    public DateTimeOffset? ExpiresAt => _provider.GetCurrentLicense().ExpiresAt;

    public bool IsEnabled(FeatureId feature)
    {
        // One read so status and edition come from the same license.
        License license = _provider.GetCurrentLicense();

        return IsLicensed(license.Status) && _catalog.FeaturesFor(license.Edition).Contains(feature);
    }

    public IReadOnlyList<FeatureId> EnabledFeatures
    {
        get
        {
            License license = _provider.GetCurrentLicense();
            return IsLicensed(license.Status)
                ? _catalog.FeaturesFor(license.Edition).OrderBy(f => f).ToArray()
                : [];
        }
    }

    /// <summary>
    /// Only Active and GracePeriod unlock features; every other status yields none, whatever the
    /// edition.
    /// </summary>
    private static bool IsLicensed(LicenseStatus status) => status is LicenseStatus.Active or LicenseStatus.GracePeriod;
}
