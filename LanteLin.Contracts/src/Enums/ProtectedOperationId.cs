namespace LanteLin.Contracts;

/// <summary>
/// Operations that need the settings password. The catalogue's names come first; the names the resolver,
/// the settings comparison and the authorization handler use are aliases of the catalogue entry they mean.
/// </summary>
public enum ProtectedOperationId
{
    Unspecified,
    DisableRealTimeProtection,
    DisableMalwareEngine,
    DisableOrWeakenDetection,
    AddModifyOrRemoveExclusion,
    DisableScheduledProtectionJobs,
    DisableAutomaticUpdates,
    DisableTamperProtection,
    ChangeOrRemovePassword,
    PrepareForUninstall,
    AdministratorResetAuthorization,
    RestoreQuarantinedFile,
    AddRestoredFileToExclusions,
    AcceptSecurityBaseline,
    ReduceParentalRestrictions,
    DisableRemovableMediaScanning,

    AdministrativeResetAuthorization = AdministratorResetAuthorization,
    ChangeAuthorizationPassword = ChangeOrRemovePassword,
    DetectionExclusionChange = AddModifyOrRemoveExclusion,
    AvExclusionsWeaken = AddModifyOrRemoveExclusion,
    QuarantineRestore = RestoreQuarantinedFile,
    QuarantineRestoreWithExclusion = AddRestoredFileToExclusions,
    AvWeaken = DisableRealTimeProtection,
    BehaviorMonitorState = DisableRealTimeProtection,
    AvEngineWeaken = DisableOrWeakenDetection,
    AvEnginesDisableAll = DisableMalwareEngine,
    ScheduledProtectionTask = DisableScheduledProtectionJobs,
    ScheduledScanDisable = DisableScheduledProtectionJobs,
    AutomaticDefinitionUpdateState = DisableAutomaticUpdates,
    SelfDefenseHardeningChange = DisableTamperProtection,
    UsbAutoScanPolicy = DisableRemovableMediaScanning,
    FirstSeenBaselineCommand = AcceptSecurityBaseline,
    ParentalFilterWeakening = ReduceParentalRestrictions,
}
