namespace LanteLin.Contracts;

/// <summary>SCM start type of a boot-time driver or service.</summary>
public enum BootStartMode
{
    Unknown,
    Boot,
    System,
    Automatic,
    Manual,
    Disabled,
    NotInstalled,
}

/// <summary>Whether driver coverage has been unbroken since boot.</summary>
public enum BootCoverageContinuity
{
    Unknown,
    Continuous,
    Interrupted,
}

/// <summary>State of the driver package on disk.</summary>
public enum DriverPackageState
{
    Unknown,
}

/// <summary>What the service control manager reports for the driver service.</summary>
public enum DriverScmState
{
    Ok,
    Absent,
    Mismatch,
    QueryFailed,
}

/// <summary>The driver lifecycle's runtime state.</summary>
public enum DriverRuntimeState
{
    DriverAbsent,
    ServiceRunning,
    IdentityVerified,
    Active,
    Deactivating,
    Faulted,
    AuthorityMissing,
}

/// <summary>Where the identity gate's evaluation stands.</summary>
public enum DriverGateEvaluationState
{
    NotEvaluated,
    Evaluated,
    Active,
    Blocked,
    Failed,
}

/// <summary>Outcome of one identity-gate step.</summary>
public enum DriverGateOutcome
{
    Passed,
    Failed,
    Skipped,
}

/// <summary>Kind of a kernel security event (wire kinds are mapped onto these).</summary>
public enum KernelEventKind : uint
{
    Unknown,
    ProcessCreate,
    ProcessExit,
    ImageLoad,
    RegistryOp,
}

/// <summary>Confidence of a kernel-evidence correlation; ordered (the highest wins).</summary>
public enum KernelEvidenceConfidence
{
    None,
    Medium,
    High,
}
