namespace LanteLin.Core.Update;

/// <summary>When an authorized update may install.</summary>
public enum UpdatePolicy
{
    /// <summary>Installs once the machine is idle.</summary>
    Automatic,
    /// <summary>Installs after the user approves the release.</summary>
    Notify,
    /// <summary>Checks only; never installs.</summary>
    Manual,
}

/// <summary>The update state the user sees (<see cref="UpdatePolicyEngine.Describe"/>).</summary>
public enum UpdateUiState
{
    UpToDate,
    Checking,
    Downloading,
    UpdateReady,
    Installing,
    RestartRequired,
    CouldNotVerify,
    InstallIncomplete,
}

/// <summary>Outcome of verifying a release manifest; only Authorized may be acted on.</summary>
public enum UpdateManifestOutcome
{
    Authorized,
    Absent,
    Malformed,
    UnsupportedSchema,
    InsecureOrDisallowedUrl,
    UnsupportedAlgorithm,
    UnknownKeyId,
    SignatureInvalid,
    ProductMismatch,
    ChannelMismatch,
    UpgradeCodeMismatch,
    NotAnUpgrade,
    BelowMinimumFloor,
}

/// <summary>Outcome of staging an authorized package.</summary>
public enum UpdateStageOutcome
{
    Staged,
    NotAuthorized,
    StagingIoError,
    DownloadFailed,
    LengthMismatch,
    HashMismatch,
}

/// <summary>Outcome of installing a staged release.</summary>
public enum UpdateInstallOutcome
{
    Installed,
    InstalledRestartRequired,
    InstallFailed,
    Refused,
    UnknownRelease,
    AuthenticodeNotEstablished,
    ProductMismatch,
    UpgradeCodeMismatch,
    NotAnUpgrade,
}
