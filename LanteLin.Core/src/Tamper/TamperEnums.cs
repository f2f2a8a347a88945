namespace LanteLin.Core.Tamper;

/// <summary>What an ACL check found on a protected path.</summary>
public enum TamperAclStatus
{
    Unknown,
    Restricted,
    WorldWritable,
}

/// <summary>Kind of protected LanteLin asset.</summary>
public enum TamperAssetCategory
{
    Executable,
    Library,
    Settings,
    QuarantineMetadata,
    StartupBaseline,
    VulnerabilityData,
}

/// <summary>How loading the tamper baseline went.</summary>
public enum TamperBaselineLoadStatus
{
    Loaded,
    Corrupt,
    Missing,
}

/// <summary>What the last scan did with the tamper baseline.</summary>
public enum TamperBaselineState
{
    Established,
    Compared,
    Recreated,
}

/// <summary>Kind of change to a protected asset.</summary>
public enum TamperChangeType
{
    Added,
    Removed,
    Modified,
}

/// <summary>Self-defense hardening direction.</summary>
public enum TamperHardeningAction
{
    Apply,
    Relax,
}

/// <summary>Outcome of hardening or relaxing one target.</summary>
public enum TamperHardeningOutcome
{
    Applied,
    Relaxed,
    NotFound,
    NeedsElevation,
    Failed,
}

/// <summary>Rolled-up tamper posture.</summary>
public enum TamperPostureStatus
{
    Unknown,
    Healthy,
    Concerns,
}
