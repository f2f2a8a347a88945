namespace LanteLin.Contracts;

/// <summary>
/// What a restore-with-exclusion excludes. The host's and the shell's names are aliases: ExactFile (this exact
/// file) excludes both its path and its hash.
/// </summary>
public enum ExclusionScope
{
    Path,
    Hash,
    Both,

    PathOnly = Path,
    HashOnly = Hash,
    PathAndHash = Both,
    ExactFile = Both,
}

/// <summary>What an exclusion matches; Sha256 is the host's name for Hash.</summary>
public enum ExclusionKind
{
    Path,
    Hash,

    Sha256 = Hash,
}

/// <summary>Why an exclusion was added.</summary>
public enum ExclusionReason
{
    UserAccepted,
}

/// <summary>Lifecycle of a quarantined item.</summary>
public enum QuarantineStatus
{
    Detected,
    Quarantining,
    Quarantined,
    Restored,
    RestoreFailed,
}

/// <summary>Severity of a vulnerability-assessment finding.</summary>
public enum VulnFindingSeverity
{
    Low,
    Medium,
    High,
}

/// <summary>Kind of a vulnerability-assessment finding.</summary>
public enum VulnFindingCategory
{
    OutdatedSoftware,
    SecurityConfiguration,
}
