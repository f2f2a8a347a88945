namespace LanteLin.Contracts;

/// <summary>
/// Product tier. Holds the marketing tiers (EditionName), the signed-certificate tiers (Standard, Advanced,
/// Enterprise; New for an unrecognised one) and the catalogue tiers (Premium, Founders).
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
    Standard,
    Advanced,
    Enterprise,
    New,
    Premium,
    Founders,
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
