namespace LanteLin.Contracts;

/// <summary>
/// Product tier. Holds the marketing tiers (EditionName), the catalogue tiers (Premium, Founders) and New for an
/// unrecognised certificate tier. The signed-certificate names are aliases of the marketing tiers they stand for,
/// as in CertificateEdition.
/// </summary>
public enum Edition
{
    None,
    HomeOffice,
    Business,
    Corporate,
    Antivirus,
    TotalSecurity,
    BusinessSecurity,
    Ultimate,
    New,
    Premium,
    Founders,

    Standard = HomeOffice,
    Advanced = Business,
    Enterprise = Corporate,
}

/// <summary>Licence state. The shell's names are aliases of the service's.</summary>
public enum LicenseStatus
{
    Active,
    Inactive,
    Expired,
    Rejected,
    GracePeriod,
    Free,
    Missing,
    Trial,

    Licensed = Active,
    NotActivated = Inactive,
    Invalid = Rejected,
}

/// <summary>Whether the licence state was actually read from its source.</summary>
public enum LicenseObservationState
{
    Unknown,
    Established,
    Missing,
    Unavailable,

    Observed = Established,
}

/// <summary>Capabilities an edition can provide.</summary>
public enum FeatureId
{
    QuickScan,
    FullScan,
    Quarantine,
    RealtimeAntimalware,
    AdvancedDetection,
    MaintenanceTempCleanup,
    ComplianceExport,
    FleetConsole,
    PolicyDeployment,
}
