using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

// The typed clients of the service control pipe, one per feature area. NamedPipeScanControlClient
// implements them all; ScanControlClientStub implements them all too and always throws
// ServiceUnavailableException. Each call sends one IpcRequest and returns its typed response.

/// <summary>Starts, controls and polls scan jobs on the service.</summary>
public interface IScanControlClient
{
    /// <summary>
    /// Any member added to an interface in this file must also be implemented by
    /// NamedPipeScanControlClient and by ScanControlClientStub, since both implement every
    /// interface here.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// On ScanControlClientStub this throws ServiceUnavailableException like every other member, so
    /// a false result is not the only way a connection attempt can fail.
    /// </summary>
    Task<bool> TryConnectAsync(CancellationToken cancellationToken);
    Task<StartScanResponse> StartScanAsync(StartScanRequest request, CancellationToken cancellationToken);
    Task<CancelScanResponse> CancelScanAsync(CancelScanRequest request, CancellationToken cancellationToken);
    Task<PauseScanResponse> PauseScanAsync(PauseScanRequest request, CancellationToken cancellationToken);
    Task<ResumeScanResponse> ResumeScanAsync(ResumeScanRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Each poll is a separate request, so the status can change between two reads.
    /// </summary>
    Task<GetScanStatusResponse> GetScanStatusAsync(GetScanStatusRequest request, CancellationToken cancellationToken);
}

/// <summary>Reads the service's history of finished scans.</summary>
public interface IScanHistoryClient
{
    /// <summary>
    /// The count is passed on every call; there is no overload that falls back to a default.
    /// </summary>
    Task<GetScanHistoryResponse> GetScanHistoryAsync(int maxCount, CancellationToken cancellationToken);
}

/// <summary>Lists, inspects, restores and deletes quarantined items.</summary>
public interface IQuarantineClient
{
    Task<ListQuarantineResponse> ListQuarantineAsync(CancellationToken cancellationToken);
    Task<GetQuarantineItemResponse> GetQuarantineItemAsync(GetQuarantineItemRequest request, CancellationToken cancellationToken);
    Task<RestoreQuarantineResponse> RestoreQuarantineItemAsync(RestoreQuarantineRequest request, CancellationToken cancellationToken);
    Task<DeleteQuarantineResponse> DeleteQuarantineItemAsync(DeleteQuarantineRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Quarantining now has its own request and response types, separate from restore and delete.
    /// </summary>
    Task<QuarantineNowResponse> QuarantineItemNowAsync(QuarantineNowRequest request, CancellationToken cancellationToken);
}

/// <summary>Scan exclusions (TD-10).</summary>
public interface IExclusionClient
{
    Task<ListExclusionsResponse> ListExclusionsAsync(CancellationToken cancellationToken);
    Task<AddExclusionResponse> AddExclusionAsync(AddExclusionRequest request, CancellationToken cancellationToken);
    Task<RemoveExclusionResponse> RemoveExclusionAsync(RemoveExclusionRequest request, CancellationToken cancellationToken);
}

/// <summary>Licence information and online/offline activation.</summary>
public interface ILicenseClient
{
    Task<GetLicenseInfoResponse> GetLicenseInfoAsync(CancellationToken cancellationToken);
    Task<GetActivationStatusResponse> GetActivationStatusAsync(CancellationToken cancellationToken);
    Task<GenerateOfflineActivationRequestResponse> GenerateOfflineActivationRequestAsync(CancellationToken cancellationToken);
    Task<ImportActivationCertificateResponse> ImportActivationCertificateAsync(string certificateContent, CancellationToken cancellationToken);
    Task<GenerateDeactivationRequestResponse> GenerateDeactivationRequestAsync(CancellationToken cancellationToken);
    Task<DeactivateResponse> DeactivateAsync(CancellationToken cancellationToken);
    Task<ActivateOnlineResponse> ActivateOnlineAsync(string licenseKey, string deviceName, CancellationToken cancellationToken);
    Task<AcknowledgeTrialNoticeResponse> AcknowledgeTrialNoticeAsync(CancellationToken cancellationToken);
}

/// <summary>Product updates and the user-activity signal that gates them.</summary>
public interface IProductUpdateClient
{
    Task<GetUpdateStatusResponse> GetUpdateStatusAsync(CancellationToken cancellationToken);
    Task<CheckForUpdatesResponse> CheckForUpdatesAsync(CancellationToken cancellationToken);
    Task<InstallUpdateResponse> InstallUpdateAsync(string releaseId, CancellationToken cancellationToken);
    /// <summary>
    /// Install and approve both identify the release by the same releaseId string.
    /// </summary>
    Task<ApproveUpdateResponse> ApproveUpdateAsync(string releaseId, CancellationToken cancellationToken);
    /// <summary>
    /// The channel and the auto-check flag are always sent together in one request.
    /// </summary>
    Task<SetUpdateChannelResponse> SetUpdateChannelAsync(string channel, bool autoCheck, CancellationToken cancellationToken);
    /// <summary>
    /// The idle time is a long count of milliseconds. Reporting it is the user-activity signal that
    /// the interface summary says gates updates.
    /// </summary>
    Task<ReportUserActivityResponse> ReportUserActivityAsync(long idleMilliseconds, CancellationToken cancellationToken);
}

/// <summary>Real-time protection status.</summary>
public interface IRealtimeStatusClient
{
    Task<GetRealtimeStatusResponse> GetRealtimeStatusAsync(CancellationToken cancellationToken);
}

/// <summary>Service settings.</summary>
public interface ISettingsClient
{
    Task<GetSettingsResponse> GetSettingsAsync(CancellationToken cancellationToken);
    Task<SaveSettingsResponse> SaveSettingsAsync(SaveSettingsRequest request, CancellationToken cancellationToken);
    Task<ResetSettingsResponse> ResetSettingsAsync(CancellationToken cancellationToken);
    Task<ExportSettingsResponse> ExportSettingsAsync(CancellationToken cancellationToken);
    Task<ImportSettingsResponse> ImportSettingsAsync(ImportSettingsRequest request, CancellationToken cancellationToken);
}

/// <summary>Service status and start/stop/restart.</summary>
public interface IServiceControlClient
{
    Task<GetServiceStatusResponse> GetServiceStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Start, stop and restart share ServiceControlResponse, so the response alone does not say
    /// which of the three was asked for.
    /// </summary>
    Task<ServiceControlResponse> StartServiceAsync(CancellationToken cancellationToken);
    Task<ServiceControlResponse> StopServiceAsync(CancellationToken cancellationToken);
    Task<ServiceControlResponse> RestartServiceAsync(CancellationToken cancellationToken);
}

/// <summary>Vulnerability assessment.</summary>
public interface IVulnerabilityAssessmentClient
{
    Task<RunVulnerabilityAssessmentResponse> RunVulnerabilityAssessmentAsync(CancellationToken cancellationToken);
    Task<GetLastVulnerabilityReportResponse> GetLastVulnerabilityReportAsync(CancellationToken cancellationToken);
}

/// <summary>Startup protection: baseline, audit and reputation.</summary>
public interface IStartupProtectionClient
{
    Task<GetStartupProtectionStatusResponse> GetStartupProtectionStatusAsync(CancellationToken cancellationToken);
    Task<RescanStartupResponse> RescanStartupAsync(CancellationToken cancellationToken);
    Task<AcceptStartupBaselineResponse> AcceptStartupBaselineAsync(CancellationToken cancellationToken);
    Task<ResetStartupBaselineResponse> ResetStartupBaselineAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The audit entry limit is passed on every call and has no default.
    /// </summary>
    Task<GetStartupBaselineAuditResponse> GetStartupBaselineAuditAsync(int max, CancellationToken cancellationToken);
    Task<GetStartupReputationResponse> GetStartupReputationAsync(bool refresh, CancellationToken cancellationToken);
}

/// <summary>Tamper protection status and watchdog history.</summary>
public interface ITamperProtectionClient
{
    Task<GetTamperStatusResponse> GetTamperStatusAsync(CancellationToken cancellationToken);
    Task<RescanTamperResponse> RescanTamperAsync(CancellationToken cancellationToken);
    Task<GetWatchdogHistoryResponse> GetWatchdogHistoryAsync(int max, CancellationToken cancellationToken);
}

/// <summary>Self-defence hardening.</summary>
public interface ITamperHardeningClient
{
    Task<ApplySelfDefenseHardeningResponse> ApplySelfDefenseHardeningAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Apply and relax are separate calls, and neither takes an argument.
    /// </summary>
    Task<RelaxSelfDefenseHardeningResponse> RelaxSelfDefenseHardeningAsync(CancellationToken cancellationToken);
    Task<GetSelfDefenseHardeningStatusResponse> GetSelfDefenseHardeningStatusAsync(int maxAudit, CancellationToken cancellationToken);
}

/// <summary>Wi-Fi scanner.</summary>
public interface IWifiScannerClient
{
    Task<GetWifiStatusResponse> GetWifiStatusAsync(CancellationToken cancellationToken);
    Task<RescanWifiResponse> RescanWifiAsync(CancellationToken cancellationToken);
}

/// <summary>Web protection: URL checks, allowlist, history and the browser extension.</summary>
public interface IWebProtectionClient
{
    Task<CheckUrlResponse> CheckUrlAsync(string url, CancellationToken cancellationToken);
    Task<GetWebAllowlistResponse> GetWebAllowlistAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Allowlist entries are added and removed by domain, while URL checks and overrides take a
    /// full URL.
    /// </summary>
    Task<AddWebAllowlistResponse> AddWebAllowlistAsync(string domain, CancellationToken cancellationToken);
    Task<RemoveWebAllowlistResponse> RemoveWebAllowlistAsync(string domain, CancellationToken cancellationToken);
    Task<GetWebProtectionHistoryResponse> GetWebProtectionHistoryAsync(int max, CancellationToken cancellationToken);
    /// <summary>
    /// The risk level is a free string, not an enum value.
    /// </summary>
    Task<RecordWebOverrideResponse> RecordWebOverrideAsync(string url, string riskLevel, CancellationToken cancellationToken);
    Task<GetWebProtectionHealthResponse> GetWebProtectionHealthAsync(CancellationToken cancellationToken);
    Task<ExtensionHeartbeatResponse> ExtensionHeartbeatAsync(CancellationToken cancellationToken);
}

/// <summary>Data protection centre (v1.2).</summary>
public interface IDataProtectionClient
{
    /// <summary>
    /// The pass count is a plain int; nothing in this interface limits its range.
    /// </summary>
    Task<ShredFileResponse> ShredFileAsync(string path, int passes, CancellationToken cancellationToken);
    Task<GetShredHistoryResponse> GetShredHistoryAsync(int max, CancellationToken cancellationToken);
    Task<ScanSensitiveFilesResponse> ScanSensitiveFilesAsync(string folder, CancellationToken cancellationToken);
    Task<ScanPiiResponse> ScanPiiAsync(string folder, CancellationToken cancellationToken);
}

/// <summary>System assessment and startup inventory (v1.2).</summary>
public interface ISystemSecurityClient
{
    Task<GetSystemInfoResponse> GetSystemInfoAsync(CancellationToken cancellationToken);
    Task<GetSecurityPostureResponse> GetSecurityPostureAsync(CancellationToken cancellationToken);
    Task<GetStartupProgramsResponse> GetStartupProgramsAsync(CancellationToken cancellationToken);
    Task<GetServiceAuditResponse> GetServiceAuditAsync(CancellationToken cancellationToken);
}

/// <summary>Backup (v1.3).</summary>
public interface IBackupClient
{
    Task<CreateBackupResponse> CreateBackupAsync(IReadOnlyList<string> folders, string destinationDir, CancellationToken cancellationToken);
    Task<RestoreBackupResponse> RestoreBackupAsync(string backupPath, string destinationDir, CancellationToken cancellationToken);
    Task<ListBackupsResponse> ListBackupsAsync(string dir, CancellationToken cancellationToken);
    /// <summary>
    /// Listing and health checks both take the directory to inspect on each call.
    /// </summary>
    Task<GetBackupHealthResponse> GetBackupHealthAsync(string dir, CancellationToken cancellationToken);
}

/// <summary>Device health (v1.3).</summary>
public interface IDeviceHealthClient
{
    Task<GetDeviceHealthResponse> GetDeviceHealthAsync(CancellationToken cancellationToken);
}

/// <summary>USB control (v1.3).</summary>
public interface IUsbClient
{
    Task<GetUsbInventoryResponse> GetUsbInventoryAsync(CancellationToken cancellationToken);
    Task<GetUsbPolicyResponse> GetUsbPolicyAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The whole policy is sent as one UsbPolicyDto, not as separate fields.
    /// </summary>
    Task<SetUsbPolicyResponse> SetUsbPolicyAsync(UsbPolicyDto policy, CancellationToken cancellationToken);
    Task<GetUsbAuditResponse> GetUsbAuditAsync(int max, CancellationToken cancellationToken);
}

/// <summary>Product health and support bundle (v1.4).</summary>
public interface IDiagnosticsClient
{
    Task<GetProductHealthResponse> GetProductHealthAsync(CancellationToken cancellationToken);
    Task<GetSupportBundleResponse> GetSupportBundleAsync(CancellationToken cancellationToken);
}

/// <summary>Configuration portability (v1.1).</summary>
public interface IConfigurationClient
{
    /// <summary>
    /// These calls are separate from ISettingsClient's export and import, which use their own
    /// request and response types.
    /// </summary>
    Task<ExportConfigurationResponse> ExportConfigurationAsync(CancellationToken cancellationToken);
    Task<ImportConfigurationResponse> ImportConfigurationAsync(string json, CancellationToken cancellationToken);
    Task<ResetConfigurationResponse> ResetConfigurationAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Compare takes the same JSON string form as import.
    /// </summary>
    Task<CompareConfigurationResponse> CompareConfigurationAsync(string json, CancellationToken cancellationToken);
}

/// <summary>Historical operations (v1.1).</summary>
public interface IOperationsClient
{
    Task<GetOperationsOverviewResponse> GetOperationsOverviewAsync(CancellationToken cancellationToken);
}

/// <summary>Report packs (v1.1).</summary>
public interface IReportPackClient
{
    Task<GetReportPacksResponse> GetReportPacksAsync(CancellationToken cancellationToken);
    Task<SaveReportPackResponse> SaveReportPackAsync(ReportPackDto pack, CancellationToken cancellationToken);
    Task<DeleteReportPackResponse> DeleteReportPackAsync(string id, CancellationToken cancellationToken);
    Task<GenerateReportPackResponse> GenerateReportPackAsync(string id, CancellationToken cancellationToken);
}

/// <summary>Task scheduler (v1.1).</summary>
public interface ISchedulerClient
{
    Task<GetScheduledTasksResponse> GetScheduledTasksAsync(CancellationToken cancellationToken);
    Task<SaveScheduledTaskResponse> SaveScheduledTaskAsync(ScheduledTaskDto task, CancellationToken cancellationToken);
    Task<DeleteScheduledTaskResponse> DeleteScheduledTaskAsync(string id, CancellationToken cancellationToken);
    Task<RunScheduledTaskNowResponse> RunScheduledTaskNowAsync(string id, CancellationToken cancellationToken);
}

/// <summary>Unified security dashboard (v1.1).</summary>
public interface IThreatDashboardClient
{
    Task<GetThreatDashboardResponse> GetThreatDashboardAsync(CancellationToken cancellationToken);
}

/// <summary>Scan intelligence (v1.6).</summary>
public interface IScanIntelligenceClient
{
    Task<GetScanIntelligenceResponse> GetScanIntelligenceAsync(CancellationToken cancellationToken);
}

/// <summary>Security timeline (v1.6).</summary>
public interface ITimelineClient
{
    /// <summary>
    /// The category and minimum severity are nullable strings rather than enums, while max is
    /// always sent.
    /// </summary>
    Task<GetSecurityTimelineResponse> GetSecurityTimelineAsync(string? category, string? minSeverity, int max, CancellationToken cancellationToken);
}

/// <summary>Remediation centre (v1.6).</summary>
public interface IRemediationClient
{
    Task<GetRemediationCenterResponse> GetRemediationCenterAsync(CancellationToken cancellationToken);
    Task<CompleteRemediationResponse> CompleteRemediationAsync(string actionId, CancellationToken cancellationToken);
    Task<IgnoreRemediationResponse> IgnoreRemediationAsync(string actionId, CancellationToken cancellationToken);
}

/// <summary>Action Center and notification rules (v1.3).</summary>
public interface IActionCenterClient
{
    Task<GetActionCenterResponse> GetActionCenterAsync(CancellationToken cancellationToken);
    Task<GetNotificationRulesResponse> GetNotificationRulesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The minimum severity is a string, in the same form as the timeline filter.
    /// </summary>
    Task<SetNotificationRulesResponse> SetNotificationRulesAsync(string minSeverity, CancellationToken cancellationToken);
    Task<DismissActionResponse> DismissActionAsync(string actionId, CancellationToken cancellationToken);
    /// <summary>
    /// The snooze length is a whole number of hours, sent with the action id in one request.
    /// </summary>
    Task<SnoozeActionResponse> SnoozeActionAsync(string actionId, int hours, CancellationToken cancellationToken);
    Task<GetActionHistoryResponse> GetActionHistoryAsync(int max, CancellationToken cancellationToken);
}

/// <summary>Maintenance / performance (v1.3).</summary>
public interface IMaintenanceClient
{
    Task<MeasureTempCleanupResponse> MeasureTempCleanupAsync(CancellationToken cancellationToken);
    Task<CleanTempFilesResponse> CleanTempFilesAsync(CancellationToken cancellationToken);
    Task<FindLargeFilesResponse> FindLargeFilesAsync(string folder, int top, CancellationToken cancellationToken);
    Task<FindDuplicateFilesResponse> FindDuplicateFilesAsync(string folder, CancellationToken cancellationToken);
    Task<GetMaintenanceSummaryResponse> GetMaintenanceSummaryAsync(CancellationToken cancellationToken);
}

/// <summary>Web privacy centre (v1.3).</summary>
public interface IPrivacyClient
{
    Task<GetBrowserPrivacyResponse> GetBrowserPrivacyAsync(CancellationToken cancellationToken);
    Task<GetPrivacyScoreResponse> GetPrivacyScoreAsync(CancellationToken cancellationToken);
    Task<CleanBrowserDataResponse> CleanBrowserDataAsync(CleanBrowserDataRequest request, CancellationToken cancellationToken);
}

/// <summary>Configuration audit (v1.3).</summary>
public interface ISecurityBaselineClient
{
    Task<GetSecurityBaselineResponse> GetSecurityBaselineAsync(CancellationToken cancellationToken);
}

/// <summary>Software audit (v1.3).</summary>
public interface IApplicationInventoryClient
{
    Task<GetSoftwareInventoryResponse> GetSoftwareInventoryAsync(CancellationToken cancellationToken);
    Task<GetSoftwareChangesResponse> GetSoftwareChangesAsync(int max, CancellationToken cancellationToken);
    Task<AcceptSoftwareBaselineResponse> AcceptSoftwareBaselineAsync(CancellationToken cancellationToken);
    Task<ResetSoftwareBaselineResponse> ResetSoftwareBaselineAsync(CancellationToken cancellationToken);
}

/// <summary>Utilities centre / digital signatures (v1.3).</summary>
public interface ISecurityUtilityClient
{
    /// <summary>
    /// The expected value is optional and the path is not.
    /// </summary>
    Task<HashFileResponse> HashFileAsync(string path, string? expected, CancellationToken cancellationToken);
    Task<VerifyFileSignatureResponse> VerifyFileSignatureAsync(string path, CancellationToken cancellationToken);
    Task<InspectCertificateResponse> InspectCertificateAsync(string path, CancellationToken cancellationToken);
}

/// <summary>ClamAV, the optional engine (v1.4).</summary>
public interface IClamAvStatusClient
{
    Task<GetClamAvStatusResponse> GetClamAvStatusAsync(CancellationToken cancellationToken);
    Task<UpdateClamAvDefinitionsResponse> UpdateClamAvDefinitionsAsync(CancellationToken cancellationToken);
}

/// <summary>Protected authorization: the password and its grants (v1.4).</summary>
public interface IAuthorizationClient
{
    Task<GetAuthorizationStatusResponse> GetAuthorizationStatusAsync(CancellationToken cancellationToken);
    Task<ConfigureAuthorizationPasswordResponse> ConfigureAuthorizationPasswordAsync(string newPassword, CancellationToken cancellationToken);
    Task<ChangeAuthorizationPasswordResponse> ChangeAuthorizationPasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken);
    Task<RemoveAuthorizationPasswordResponse> RemoveAuthorizationPasswordAsync(string currentPassword, CancellationToken cancellationToken);
    /// <summary>
    /// The target is optional. The operation is a ProtectedOperationId value, while
    /// AuthorizeRequirementAsync names its requirement by a string id.
    /// </summary>
    Task<AuthorizeOperationResponse> AuthorizeOperationAsync(ProtectedOperationId operation, string password, string? target, CancellationToken cancellationToken);
    Task<AuthorizeRequirementResponse> AuthorizeRequirementAsync(string requirementId, string password, CancellationToken cancellationToken);
    Task<AdminResetAuthorizationResponse> AdminResetAuthorizationAsync(CancellationToken cancellationToken);
}

/// <summary>E-mail protection (v1.5).</summary>
public interface IEmailProtectionClient
{
    Task<ScanEmailResponse> ScanEmailAsync(ScanEmailRequest request, CancellationToken cancellationToken);
    Task<GetMailHistoryResponse> GetMailHistoryAsync(CancellationToken cancellationToken);
}

/// <summary>Messaging / channel protection (v1.5).</summary>
public interface IChannelProtectionClient
{
    Task<ScanChannelFileResponse> ScanChannelFileAsync(ScanChannelFileRequest request, CancellationToken cancellationToken);
    Task<CheckChannelLinkResponse> CheckChannelLinkAsync(CheckChannelLinkRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Status and history are per CommChannel; this interface has no call covering all channels at
    /// once.
    /// </summary>
    Task<GetChannelStatusResponse> GetChannelStatusAsync(CommChannel channel, CancellationToken cancellationToken);
    Task<GetChannelHistoryResponse> GetChannelHistoryAsync(CommChannel channel, CancellationToken cancellationToken);
}

/// <summary>Anti-exploit (v1.5).</summary>
public interface IExploitProtectionClient
{
    Task<GetExploitProtectionStatusResponse> GetExploitProtectionStatusAsync(CancellationToken cancellationToken);
    Task<GetBehaviorAlertsResponse> GetBehaviorAlertsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// One flag turns behaviour monitoring on or off; there is no separate disable call.
    /// </summary>
    Task<SetBehaviorMonitorResponse> SetBehaviorMonitorAsync(bool enabled, CancellationToken cancellationToken);
    Task<GetExploitHardeningOptionsResponse> GetExploitHardeningOptionsAsync(CancellationToken cancellationToken);
    Task<ApplyExploitHardeningResponse> ApplyExploitHardeningAsync(string optionId, CancellationToken cancellationToken);
}

/// <summary>Boot-time protection (v1.5).</summary>
public interface IBootTimeProtectionClient
{
    Task<GetBootTimeStatusResponse> GetBootTimeStatusAsync(CancellationToken cancellationToken);
    Task<GetBootSessionHistoryResponse> GetBootSessionHistoryAsync(CancellationToken cancellationToken);
}

/// <summary>Kernel driver evidence (v1.5).</summary>
public interface IKernelEvidenceClient
{
    Task<GetKernelEvidenceResponse> GetKernelEvidenceAsync(CancellationToken cancellationToken);
}

/// <summary>Detection engine / hash immunity findings (v1.5).</summary>
public interface IDetectionClient
{
    /// <summary>
    /// GetFindingsResponse is shared with the network IDS, cloud, dark-web and parental interfaces.
    /// Only the method called tells which source the findings came from.
    /// </summary>
    Task<GetFindingsResponse> GetFindingsAsync(CancellationToken cancellationToken);
}

/// <summary>Advanced network prevention evidence (v1.5).</summary>
public interface INetworkEvidenceClient
{
    Task<GetNetworkEvidenceResponse> GetNetworkEvidenceAsync(int recentLimit, CancellationToken cancellationToken);
}

/// <summary>Network detection (Network IDS, v1.5).</summary>
public interface INetworkIdsClient
{
    /// <summary>
    /// This is named apart from IDetectionClient.GetFindingsAsync because one class implements both
    /// interfaces. With the same name and parameters, a single method would answer both.
    /// </summary>
    Task<GetFindingsResponse> GetNetworkIdsFindingsAsync(CancellationToken cancellationToken);
}

/// <summary>Network prevention block rules (v1.5).</summary>
public interface INetworkPreventionClient
{
    Task<AddBlockRuleResponse> AddBlockRuleAsync(AddBlockRuleRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Remove, enable and clear-all share PreventionResultResponse; adding a rule has its own
    /// AddBlockRuleResponse.
    /// </summary>
    Task<PreventionResultResponse> RemoveBlockRuleAsync(string ruleId, CancellationToken cancellationToken);
    Task<PreventionResultResponse> SetPreventionEnabledAsync(bool enabled, CancellationToken cancellationToken);
    Task<PreventionResultResponse> ClearAllBlocksAsync(CancellationToken cancellationToken);
    Task<GetPreventionStatusResponse> GetPreventionStatusAsync(CancellationToken cancellationToken);
}

/// <summary>Cloud protection (v1.5).</summary>
public interface ICloudProtectionClient
{
    Task<GetCloudProtectionStatusResponse> GetCloudProtectionStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The hash travels as a string; nothing in this interface checks its length or format.
    /// </summary>
    Task<CheckHashReputationResponse> CheckHashReputationAsync(string sha256, CancellationToken cancellationToken);
    /// <summary>
    /// This is named apart for the same reason as GetNetworkIdsFindingsAsync.
    /// </summary>
    Task<GetFindingsResponse> GetCloudReputationFindingsAsync(CancellationToken cancellationToken);
    Task<SetCloudProtectionResponse> SetCloudProtectionAsync(SetCloudProtectionRequest request, CancellationToken cancellationToken);
}

/// <summary>Breach monitor (dark web, v1.5).</summary>
public interface IDarkWebClient
{
    Task<GetDarkWebStatusResponse> GetDarkWebStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Consent is passed on every check; this interface has no call that stores it.
    /// </summary>
    Task<CheckBreachResponse> CheckBreachAsync(string email, bool consentGranted, CancellationToken cancellationToken);
    /// <summary>
    /// This is named apart for the same reason as GetNetworkIdsFindingsAsync.
    /// </summary>
    Task<GetFindingsResponse> GetDarkWebFindingsAsync(CancellationToken cancellationToken);
}

/// <summary>Parental control (v1.5).</summary>
public interface IParentalControlClient
{
    Task<GetParentalStatusResponse> GetParentalStatusAsync(CancellationToken cancellationToken);
    Task<GetParentalPolicyResponse> GetParentalPolicyAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Both profile mutations return ParentalPolicyMutationResponse.
    /// </summary>
    Task<ParentalPolicyMutationResponse> SetParentalProfileAsync(SetParentalProfileRequest request, CancellationToken cancellationToken);
    Task<ParentalPolicyMutationResponse> SetActiveProfileAsync(string profileId, CancellationToken cancellationToken);
    Task<CheckDestinationResponse> CheckDestinationAsync(string destination, CancellationToken cancellationToken);
    /// <summary>
    /// The TTL may be null; it is the only optional number in this interface.
    /// </summary>
    Task<ApplyParentalBlockResponse> ApplyParentalBlockAsync(string destination, int? ttlSeconds, CancellationToken cancellationToken);
    /// <summary>
    /// This is named apart for the same reason as GetNetworkIdsFindingsAsync.
    /// </summary>
    Task<GetFindingsResponse> GetParentalFindingsAsync(CancellationToken cancellationToken);
}

/// <summary>Report engine.</summary>
public interface IReportClient
{
    Task<GenerateReportResponse> GenerateReportAsync(ReportKind kind, ReportFormat format, CancellationToken cancellationToken);
    Task<GetReportScheduleResponse> GetReportScheduleAsync(CancellationToken cancellationToken);
    Task<SetReportScheduleResponse> SetReportScheduleAsync(ReportScheduleDto schedule, CancellationToken cancellationToken);
    Task<GetReportHistoryResponse> GetReportHistoryAsync(int max, CancellationToken cancellationToken);
}

/// <summary>Firewall.</summary>
public interface IFirewallClient
{
    Task<GetFirewallStatusResponse> GetFirewallStatusAsync(CancellationToken cancellationToken);
    Task<RefreshFirewallStatusResponse> RefreshFirewallStatusAsync(CancellationToken cancellationToken);
    Task<GetFirewallRulesResponse> GetFirewallRulesAsync(GetFirewallRulesRequest request, CancellationToken cancellationToken);
    Task<GetFirewallAuditResponse> GetFirewallAuditAsync(int max, CancellationToken cancellationToken);
    Task<ApplyFirewallRemediationResponse> ApplyFirewallRemediationAsync(FirewallRemediationRequestDto request, CancellationToken cancellationToken);
}

/// <summary>Windows patches.</summary>
public interface IPatchMonitoringClient
{
    Task<GetPatchStatusResponse> GetPatchStatusAsync(CancellationToken cancellationToken);
    Task<RescanPatchesResponse> RescanPatchesAsync(CancellationToken cancellationToken);
}
