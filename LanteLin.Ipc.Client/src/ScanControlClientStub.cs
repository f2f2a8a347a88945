/*
 * Implements every client interface in the contracts set with an object that never connects and
 * refuses every operation. IsConnected is always false and TryConnectAsync always completes with
 * false, so a caller that checks either one first can tell it is not talking to a live peer. Every
 * other operation throws ServiceUnavailableException carrying the same NotReady message. Because
 * none of these methods is async, the throw happens during the call itself rather than in a
 * returned faulted task. The class keeps no fields beyond one constant, so call order does not
 * matter and there is nothing to set up or tear down.
 */
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// Fallback when no daemon is available.
/// </summary>
public sealed class ScanControlClientStub
    : IScanControlClient,
      IQuarantineClient,
      ILicenseClient,
      IProductUpdateClient,
      IRealtimeStatusClient,
      ISettingsClient,
      IServiceControlClient,
      IVulnerabilityAssessmentClient,
      IStartupProtectionClient,
      ITamperProtectionClient,
      IWifiScannerClient,
      IWebProtectionClient,
      IFirewallClient,
      IPatchMonitoringClient,
      ITamperHardeningClient,
      IDataProtectionClient,
      ISystemSecurityClient,
      IBackupClient,
      IDeviceHealthClient,
      IUsbClient,
      IReportClient,
      IClamAvStatusClient,
      IAuthorizationClient,
      ISecurityUtilityClient,
      IApplicationInventoryClient,
      ISecurityBaselineClient,
      IPrivacyClient,
      IMaintenanceClient,
      IActionCenterClient,
      IScanIntelligenceClient,
      ITimelineClient,
      IRemediationClient,
      IReportPackClient,
      ISchedulerClient,
      IThreatDashboardClient,
      IDiagnosticsClient,
      IConfigurationClient,
      IOperationsClient,
      IEmailProtectionClient,
      IChannelProtectionClient,
      IExploitProtectionClient,
      IBootTimeProtectionClient,
      IKernelEvidenceClient,
      IDetectionClient,
      INetworkEvidenceClient,
      INetworkIdsClient,
      INetworkPreventionClient,
      ICloudProtectionClient,
      IDarkWebClient,
      IParentalControlClient,
      IScanHistoryClient,
      IExclusionClient,
      IProtectedCommandChannel,
      IAsyncDisposable
{
    // The single message shared by every refusing member, so editing it changes what all of them
    // report. A caller that logs or shows the exception text sees this same string whichever
    // operation failed.
    private const string NotReady = "Not connected (stub client).";

    // Computed on each read but fixed to false; nothing in this type can change it, so polling it
    // after a TryConnectAsync call still yields false.
    public bool IsConnected => false;

    // Returns an already-completed task with false and never throws, so the token is never
    // observed; a cancelled token still yields false rather than OperationCanceledException.
    // Repeated calls make no attempt to connect and leave no trace, because the class holds no
    // connection state.
    public Task<bool> TryConnectAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    // This is an expression-bodied non-async method, so the throw runs when the method is invoked
    // and no Task is ever created. Code such as "var t = StartScanAsync(...)" throws on that line,
    // before any await; a caller that awaits the call directly still sees it at the await site as
    // usual.
    public Task<StartScanResponse> StartScanAsync(StartScanRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Neither the request nor the token is read, so a null request or a cancelled token gives the
    // same ServiceUnavailableException and never an argument or cancellation error.
    public Task<CancelScanResponse> CancelScanAsync(CancelScanRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // maxCount is never checked, so zero, negative or very large values all lead to the same
    // exception rather than an empty history.
    public Task<GetScanHistoryResponse> GetScanHistoryAsync(int maxCount, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Like the other scan-control members, this refuses regardless of whether StartScanAsync was
    // ever called; there is no scan state that pausing or resuming could depend on.
    public Task<PauseScanResponse> PauseScanAsync(PauseScanRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ResumeScanResponse> ResumeScanAsync(ResumeScanRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Status queries refuse the same way as commands, so a caller cannot fall back on a read-only
    // call to learn anything while this type is in use.
    public Task<GetScanStatusResponse> GetScanStatusAsync(GetScanStatusRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The quarantine listing throws instead of returning an empty list, so a caller cannot mistake
    // "no connection" for "no quarantined items".
    public Task<ListQuarantineResponse> ListQuarantineAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetQuarantineItemResponse> GetQuarantineItemAsync(GetQuarantineItemRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Restore, delete and quarantine-now perform no file work at all; the request's contents never
    // reach anything, so no item changes state.
    public Task<RestoreQuarantineResponse> RestoreQuarantineItemAsync(RestoreQuarantineRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<DeleteQuarantineResponse> DeleteQuarantineItemAsync(DeleteQuarantineRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<QuarantineNowResponse> QuarantineItemNowAsync(QuarantineNowRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Exclusion listing refuses instead of returning an empty set, so a caller cannot read
    // "nothing excluded" from a missing connection.
    public Task<ListExclusionsResponse> ListExclusionsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The add and remove requests are discarded unread, so repeating a call or passing a duplicate
    // exclusion has no cumulative effect.
    public Task<AddExclusionResponse> AddExclusionAsync(AddExclusionRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RemoveExclusionResponse> RemoveExclusionAsync(RemoveExclusionRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // License and activation reads throw rather than reporting an inactive or unlicensed state, so
    // a caller that treats any response as authoritative never sees a made-up status.
    public Task<GetLicenseInfoResponse> GetLicenseInfoAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetActivationStatusResponse> GetActivationStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GenerateOfflineActivationRequestResponse> GenerateOfflineActivationRequestAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // certificateContent is not examined; null, empty or malformed content all yield the same
    // exception, with no parsing or validation error.
    public Task<ImportActivationCertificateResponse> ImportActivationCertificateAsync(string certificateContent, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GenerateDeactivationRequestResponse> GenerateDeactivationRequestAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Deactivation changes nothing here, so a caller that catches this exception and assumes the
    // product was deactivated would be wrong.
    public Task<DeactivateResponse> DeactivateAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // licenseKey and deviceName are dropped without being read or stored, and no network request
    // is made by this method.
    public Task<ActivateOnlineResponse> ActivateOnlineAsync(string licenseKey, string deviceName, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Acknowledging the notice records nothing, so the acknowledgement has to be repeated once a
    // working client is used.
    public Task<AcknowledgeTrialNoticeResponse> AcknowledgeTrialNoticeAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The update-status and update-check members refuse instead of reporting "up to date", so a
    // failure here cannot be read as having no pending update.
    public Task<GetUpdateStatusResponse> GetUpdateStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<CheckForUpdatesResponse> CheckForUpdatesAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // releaseId is ignored for both install and approve, so an unknown or empty id produces the
    // same exception as a valid one.
    public Task<InstallUpdateResponse> InstallUpdateAsync(string releaseId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ApproveUpdateResponse> ApproveUpdateAsync(string releaseId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Neither the channel string nor the autoCheck flag is applied or remembered; a later read
    // would still throw, not return the chosen values.
    public Task<SetUpdateChannelResponse> SetUpdateChannelAsync(string channel, bool autoCheck, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // idleMilliseconds is not range-checked, so negative or long-overflow-edge values are accepted
    // and discarded alike before the throw.
    public Task<ReportUserActivityResponse> ReportUserActivityAsync(long idleMilliseconds, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Real-time status is refused rather than reported as off, keeping "unknown" distinct from
    // "disabled" for the caller.
    public Task<GetRealtimeStatusResponse> GetRealtimeStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Settings reads throw instead of returning defaults, so a caller cannot accidentally save
    // default values back over real settings after a refused read.
    public Task<GetSettingsResponse> GetSettingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Save, reset, export and import all refuse; since nothing is written, a failed save leaves no
    // partial settings behind.
    public Task<SaveSettingsResponse> SaveSettingsAsync(SaveSettingsRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ResetSettingsResponse> ResetSettingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ExportSettingsResponse> ExportSettingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The import request is not deserialized or inspected, so invalid content surfaces as this
    // exception, not as a format error.
    public Task<ImportSettingsResponse> ImportSettingsAsync(ImportSettingsRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Service status and the start, stop and restart controls share one refusal path; the three
    // controls even share the ServiceControlResponse return type, and the exception does not say
    // which of them was called.
    public Task<GetServiceStatusResponse> GetServiceStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // No process or service is started, so a caller retrying after this exception will keep
    // getting it for as long as this type serves the request.
    public Task<ServiceControlResponse> StartServiceAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ServiceControlResponse> StopServiceAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ServiceControlResponse> RestartServiceAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Running an assessment refuses immediately instead of starting work that could be cancelled,
    // so the token has no effect.
    public Task<RunVulnerabilityAssessmentResponse> RunVulnerabilityAssessmentAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // With no stored report, the last-report query throws rather than returning an empty report
    // that could look like a clean assessment.
    public Task<GetLastVulnerabilityReportResponse> GetLastVulnerabilityReportAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Startup-protection members throw before doing anything, so rescans and baseline changes
    // leave no recorded state.
    public Task<GetStartupProtectionStatusResponse> GetStartupProtectionStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RescanStartupResponse> RescanStartupAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Accepting and resetting the baseline are both no-ops followed by the throw, so calling one
    // after the other does not change the outcome of either.
    public Task<AcceptStartupBaselineResponse> AcceptStartupBaselineAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ResetStartupBaselineResponse> ResetStartupBaselineAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // max is not validated for the audit query; any integer, including zero or negative, ends in
    // the same exception.
    public Task<GetStartupBaselineAuditResponse> GetStartupBaselineAuditAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The refresh flag has no effect: with true or false nothing is fetched and the call refuses.
    public Task<GetStartupReputationResponse> GetStartupReputationAsync(bool refresh, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Tamper status and rescan throw rather than reporting an untampered state, so no "all clear"
    // can come from this type.
    public Task<GetTamperStatusResponse> GetTamperStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RescanTamperResponse> RescanTamperAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // max for watchdog history is passed through to nothing; the same holds for maxAudit in the
    // hardening-status query below.
    public Task<GetWatchdogHistoryResponse> GetWatchdogHistoryAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Applying and relaxing hardening change nothing, so a caller must not treat a caught
    // exception from either as having partly applied the change.
    public Task<ApplySelfDefenseHardeningResponse> ApplySelfDefenseHardeningAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RelaxSelfDefenseHardeningResponse> RelaxSelfDefenseHardeningAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetSelfDefenseHardeningStatusResponse> GetSelfDefenseHardeningStatusAsync(int maxAudit, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Wi-Fi status and rescan refuse without inspecting any network adapters.
    public Task<GetWifiStatusResponse> GetWifiStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RescanWifiResponse> RescanWifiAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The url is never parsed, so a malformed or empty url gives the same exception as a valid
    // one, and no verdict is produced.
    public Task<CheckUrlResponse> CheckUrlAsync(string url, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetWebAllowlistResponse> GetWebAllowlistAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The domain passed to add or remove is not normalized or stored; adding the same domain twice
    // is indistinguishable from adding it once.
    public Task<AddWebAllowlistResponse> AddWebAllowlistAsync(string domain, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RemoveWebAllowlistResponse> RemoveWebAllowlistAsync(string domain, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // History and health queries for web protection both throw, so neither an empty history nor a
    // healthy state is implied.
    public Task<GetWebProtectionHistoryResponse> GetWebProtectionHistoryAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetWebProtectionHealthResponse> GetWebProtectionHealthAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // url and riskLevel are not recorded, so an override reported while this type is active is
    // lost.
    public Task<RecordWebOverrideResponse> RecordWebOverrideAsync(string url, string riskLevel, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The heartbeat is not acknowledged; a caller that counts missed heartbeats will see every one
    // as failed through this exception.
    public Task<ExtensionHeartbeatResponse> ExtensionHeartbeatAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // No file is opened or overwritten; path and passes are unchecked, so zero or negative passes
    // and missing files all throw the same way.
    public Task<ShredFileResponse> ShredFileAsync(string path, int passes, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetShredHistoryResponse> GetShredHistoryAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Sensitive-file and PII scans never read the folder argument or touch the file system.
    public Task<ScanSensitiveFilesResponse> ScanSensitiveFilesAsync(string folder, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ScanPiiResponse> ScanPiiAsync(string folder, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // System information, posture, startup programs and service audit all refuse instead of
    // returning empty collections that could read as a clean system.
    public Task<GetSystemInfoResponse> GetSystemInfoAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetSecurityPostureResponse> GetSecurityPostureAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetStartupProgramsResponse> GetStartupProgramsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetServiceAuditResponse> GetServiceAuditAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // folders is not enumerated and destinationDir is not created; an empty folder list still
    // throws rather than producing an empty backup.
    public Task<CreateBackupResponse> CreateBackupAsync(IReadOnlyList<string> folders, string destinationDir, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Restore writes nothing to destinationDir, so a caught exception here means no files were
    // restored, not a partial restore.
    public Task<RestoreBackupResponse> RestoreBackupAsync(string backupPath, string destinationDir, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The dir argument for listing and health checks is not resolved, so a missing directory is
    // never reported as such.
    public Task<ListBackupsResponse> ListBackupsAsync(string dir, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetBackupHealthResponse> GetBackupHealthAsync(string dir, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Device health refuses rather than reporting a default or healthy score.
    public Task<GetDeviceHealthResponse> GetDeviceHealthAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // USB inventory and policy reads throw instead of returning no devices or an open policy.
    public Task<GetUsbInventoryResponse> GetUsbInventoryAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetUsbPolicyResponse> GetUsbPolicyAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The policy object is not validated or persisted; a null policy produces the same exception
    // as a complete one.
    public Task<SetUsbPolicyResponse> SetUsbPolicyAsync(UsbPolicyDto policy, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // max for the USB audit is not checked and no audit entries exist to return.
    public Task<GetUsbAuditResponse> GetUsbAuditAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Product health and support bundle both refuse, so no diagnostic archive is created by this
    // type.
    public Task<GetProductHealthResponse> GetProductHealthAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetSupportBundleResponse> GetSupportBundleAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Configuration export produces no content, so callers must handle the exception rather than
    // expect an empty document.
    public Task<ExportConfigurationResponse> ExportConfigurationAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The json string is neither parsed nor applied, so null, empty or invalid JSON leads to this
    // exception and not a parse error.
    public Task<ImportConfigurationResponse> ImportConfigurationAsync(string json, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ResetConfigurationResponse> ResetConfigurationAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Comparison reads nothing from json and has no current configuration to compare against, so
    // no differences are reported.
    public Task<CompareConfigurationResponse> CompareConfigurationAsync(string json, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The operations overview refuses like every query here rather than returning zero counts.
    public Task<GetOperationsOverviewResponse> GetOperationsOverviewAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Report-pack listing refuses; the pack passed to save is ignored, so nothing is stored under
    // any id.
    public Task<GetReportPacksResponse> GetReportPacksAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<SaveReportPackResponse> SaveReportPackAsync(ReportPackDto pack, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Delete and generate take an id that is never looked up, so unknown and known ids behave
    // identically.
    public Task<DeleteReportPackResponse> DeleteReportPackAsync(string id, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GenerateReportPackResponse> GenerateReportPackAsync(string id, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Scheduled tasks are not listed, saved or run; SaveScheduledTaskAsync does not keep the task,
    // so it never appears in a later listing.
    public Task<GetScheduledTasksResponse> GetScheduledTasksAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<SaveScheduledTaskResponse> SaveScheduledTaskAsync(ScheduledTaskDto task, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<DeleteScheduledTaskResponse> DeleteScheduledTaskAsync(string id, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Running a task now starts nothing, whatever the id.
    public Task<RunScheduledTaskNowResponse> RunScheduledTaskNowAsync(string id, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Dashboard and scan-intelligence queries throw instead of returning zero threats, so "no
    // data" stays distinct from "no threats".
    public Task<GetThreatDashboardResponse> GetThreatDashboardAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetScanIntelligenceResponse> GetScanIntelligenceAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // category and minSeverity may be null and max may be any integer; none of them is read, so
    // every combination ends in the same exception.
    public Task<GetSecurityTimelineResponse> GetSecurityTimelineAsync(string? category, string? minSeverity, int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The remediation center refuses; completing or ignoring an action records nothing, so the
    // same actionId can be passed again without effect.
    public Task<GetRemediationCenterResponse> GetRemediationCenterAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<CompleteRemediationResponse> CompleteRemediationAsync(string actionId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<IgnoreRemediationResponse> IgnoreRemediationAsync(string actionId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The action center and notification rules are not read, so no pending actions or rule values
    // are ever reported.
    public Task<GetActionCenterResponse> GetActionCenterAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetNotificationRulesResponse> GetNotificationRulesAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // minSeverity is not validated against any known levels and the setting is not kept.
    public Task<SetNotificationRulesResponse> SetNotificationRulesAsync(string minSeverity, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Dismiss and snooze leave no record, so the action would reappear once a working client reads
    // it.
    public Task<DismissActionResponse> DismissActionAsync(string actionId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // hours is unchecked, so zero, negative or large values throw the same way as any valid snooze
    // length.
    public Task<SnoozeActionResponse> SnoozeActionAsync(string actionId, int hours, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // max for action history is discarded along with the token.
    public Task<GetActionHistoryResponse> GetActionHistoryAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Measuring and cleaning temp files both refuse without scanning or deleting anything, so no
    // space is freed.
    public Task<MeasureTempCleanupResponse> MeasureTempCleanupAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<CleanTempFilesResponse> CleanTempFilesAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // folder may be null and top may be any integer; no file system walk takes place for either
    // the large-file or duplicate search.
    public Task<FindLargeFilesResponse> FindLargeFilesAsync(string? folder, int top, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<FindDuplicateFilesResponse> FindDuplicateFilesAsync(string? folder, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The maintenance summary throws rather than reporting zero reclaimable space.
    public Task<GetMaintenanceSummaryResponse> GetMaintenanceSummaryAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Browser privacy and privacy score refuse without reading any browser profile.
    public Task<GetBrowserPrivacyResponse> GetBrowserPrivacyAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetPrivacyScoreResponse> GetPrivacyScoreAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The cleaning request is ignored, so no browser data is removed.
    public Task<CleanBrowserDataResponse> CleanBrowserDataAsync(CleanBrowserDataRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Security baseline refuses instead of returning an empty or passing baseline.
    public Task<GetSecurityBaselineResponse> GetSecurityBaselineAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Software inventory and change queries return nothing; max in the change query is unchecked.
    public Task<GetSoftwareInventoryResponse> GetSoftwareInventoryAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetSoftwareChangesResponse> GetSoftwareChangesAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Accepting or resetting the software baseline stores nothing, so changes stay untracked while
    // this type is in use.
    public Task<AcceptSoftwareBaselineResponse> AcceptSoftwareBaselineAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ResetSoftwareBaselineResponse> ResetSoftwareBaselineAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Neither path nor expected is read; with expected null or set, no hash is computed and no
    // comparison result is produced.
    public Task<HashFileResponse> HashFileAsync(string path, string? expected, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Signature verification and certificate inspection open no file, so a missing path is
    // reported only as this exception.
    public Task<VerifyFileSignatureResponse> VerifyFileSignatureAsync(string path, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<InspectCertificateResponse> InspectCertificateAsync(string path, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // ClamAV status and definition updates both refuse; no update is started and no status is
    // invented.
    public Task<GetClamAvStatusResponse> GetClamAvStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<UpdateClamAvDefinitionsResponse> UpdateClamAvDefinitionsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Authorization status throws rather than reporting that no password is configured, so a
    // caller cannot infer an unprotected state.
    public Task<GetAuthorizationStatusResponse> GetAuthorizationStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Passwords passed to configure, change or remove are never compared, hashed or stored; wrong
    // and right passwords fail identically.
    public Task<ConfigureAuthorizationPasswordResponse> ConfigureAuthorizationPasswordAsync(string newPassword, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ChangeAuthorizationPasswordResponse> ChangeAuthorizationPasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RemoveAuthorizationPasswordResponse> RemoveAuthorizationPasswordAsync(string currentPassword, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // operation, password and target are not evaluated, so no operation is ever authorized through
    // this type and no token is issued.
    public Task<AuthorizeOperationResponse> AuthorizeOperationAsync(ProtectedOperationId operation, string? password, string? target, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // requirementId and password are discarded; the result is always this exception, never a grant
    // or a denial.
    public Task<AuthorizeRequirementResponse> AuthorizeRequirementAsync(string requirementId, string? password, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The admin reset changes no authorization state.
    public Task<AdminResetAuthorizationResponse> AdminResetAuthorizationAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Email scanning refuses without reading the request, and mail history is not kept.
    public Task<ScanEmailResponse> ScanEmailAsync(ScanEmailRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetMailHistoryResponse> GetMailHistoryAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Channel file scans and link checks ignore their requests, so no verdict is produced for any
    // file or link.
    public Task<ScanChannelFileResponse> ScanChannelFileAsync(ScanChannelFileRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<CheckChannelLinkResponse> CheckChannelLinkAsync(CheckChannelLinkRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The CommChannel value selects nothing; every channel gets the same exception for status and
    // history.
    public Task<GetChannelStatusResponse> GetChannelStatusAsync(CommChannel channel, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetChannelHistoryResponse> GetChannelHistoryAsync(CommChannel channel, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Exploit-protection status and behavior alerts refuse instead of reporting no alerts.
    public Task<GetExploitProtectionStatusResponse> GetExploitProtectionStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetBehaviorAlertsResponse> GetBehaviorAlertsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The enabled flag is not applied, so the behavior monitor state is neither changed nor
    // reported.
    public Task<SetBehaviorMonitorResponse> SetBehaviorMonitorAsync(bool enabled, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Hardening options are not listed and optionId is not matched against any option before the
    // throw.
    public Task<GetExploitHardeningOptionsResponse> GetExploitHardeningOptionsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ApplyExploitHardeningResponse> ApplyExploitHardeningAsync(string optionId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Boot-time status and boot session history both throw without reading any boot records.
    public Task<GetBootTimeStatusResponse> GetBootTimeStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetBootSessionHistoryResponse> GetBootSessionHistoryAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Kernel evidence refuses rather than returning an empty evidence set.
    public Task<GetKernelEvidenceResponse> GetKernelEvidenceAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The generic findings query and the network-IDS, cloud-reputation, dark-web and parental
    // findings queries share GetFindingsResponse as their return type, and all throw the same
    // exception, so the message does not identify which source was asked.
    public Task<GetFindingsResponse> GetFindingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // recentLimit is not checked; zero or negative values behave exactly like positive ones.
    public Task<GetNetworkEvidenceResponse> GetNetworkEvidenceAsync(int recentLimit, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetFindingsResponse> GetNetworkIdsFindingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Cloud-protection status throws instead of reporting the feature as disabled.
    public Task<GetCloudProtectionStatusResponse> GetCloudProtectionStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // sha256 is not checked for length or hex content and no reputation lookup is sent anywhere.
    public Task<CheckHashReputationResponse> CheckHashReputationAsync(string sha256, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetFindingsResponse> GetCloudReputationFindingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The settings request is not applied, so cloud protection keeps whatever state it had
    // elsewhere.
    public Task<SetCloudProtectionResponse> SetCloudProtectionAsync(SetCloudProtectionRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Dark-web status refuses without contacting any service.
    public Task<GetDarkWebStatusResponse> GetDarkWebStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The email is never sent and consentGranted is not consulted; with false or true the call
    // throws the same exception before any lookup could happen.
    public Task<CheckBreachResponse> CheckBreachAsync(string email, bool consentGranted, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetFindingsResponse> GetDarkWebFindingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Parental status and policy reads refuse, so no profile or policy is reported as active.
    public Task<GetParentalStatusResponse> GetParentalStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetParentalPolicyResponse> GetParentalPolicyAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Setting a profile and choosing the active one share a return type and both discard their
    // input; profileId is not checked against existing profiles.
    public Task<ParentalPolicyMutationResponse> SetParentalProfileAsync(SetParentalProfileRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<ParentalPolicyMutationResponse> SetActiveProfileAsync(string profileId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The destination is not classified, so no allow or block verdict is given.
    public Task<CheckDestinationResponse> CheckDestinationAsync(string destination, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // No block is applied; ttlSeconds may be null, zero or negative and is never used.
    public Task<ApplyParentalBlockResponse> ApplyParentalBlockAsync(string destination, int? ttlSeconds, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetFindingsResponse> GetParentalFindingsAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Adding a block rule stores nothing, so a later removal by id has nothing to remove either
    // way.
    public Task<AddBlockRuleResponse> AddBlockRuleAsync(AddBlockRuleRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Remove, enable/disable and clear-all share PreventionResultResponse and the same refusal, so
    // a caller cannot tell from the exception which change was refused.
    public Task<PreventionResultResponse> RemoveBlockRuleAsync(string ruleId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<PreventionResultResponse> SetPreventionEnabledAsync(bool enabled, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<PreventionResultResponse> ClearAllBlocksAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Prevention status throws rather than reporting prevention as off.
    public Task<GetPreventionStatusResponse> GetPreventionStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // kind and format are not validated; any enum value, including an undefined one, ends in the
    // same exception with no report written.
    public Task<GenerateReportResponse> GenerateReportAsync(ReportKind kind, ReportFormat format, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<GetReportScheduleResponse> GetReportScheduleAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The schedule object is ignored, so no report schedule is created or replaced.
    public Task<SetReportScheduleResponse> SetReportScheduleAsync(ReportScheduleDto schedule, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // max for report history is not checked and no history is kept.
    public Task<GetReportHistoryResponse> GetReportHistoryAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Firewall status and refresh both refuse without querying any firewall.
    public Task<GetFirewallStatusResponse> GetFirewallStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RefreshFirewallStatusResponse> RefreshFirewallStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The rules request is not read, so filtering options have no effect and no rules are listed.
    public Task<GetFirewallRulesResponse> GetFirewallRulesAsync(GetFirewallRulesRequest request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // max for the firewall audit is discarded like every other limit parameter in this type.
    public Task<GetFirewallAuditResponse> GetFirewallAuditAsync(int max, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The remediation request is not applied, so no firewall setting changes as a result of this
    // call.
    public Task<ApplyFirewallRemediationResponse> ApplyFirewallRemediationAsync(FirewallRemediationRequestDto request, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Patch status and rescan refuse instead of reporting the system as fully patched.
    public Task<GetPatchStatusResponse> GetPatchStatusAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    public Task<RescanPatchesResponse> RescanPatchesAsync(CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // The generic command path refuses just like the typed methods: command, payloadJson and
    // authorizationTokenId are not read, so a null payload or token gives the same exception and
    // no command is sent.
    public Task<ProtectedSendResult> SendAsync(IpcCommand command, string? payloadJson, string? authorizationTokenId, CancellationToken cancellationToken) =>
        throw new ServiceUnavailableException(NotReady);

    // Completes immediately because there is nothing to release; disposing more than once has no
    // effect, and methods called after disposal still behave exactly as before.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
