/*
 * Gives client code typed asynchronous calls to a local service over one named pipe, one method
 * per interface operation. Each typed call pairs a request record with an IpcCommand value and
 * hands both to the private generic SendAsync. That method serializes the request into an
 * IpcRequest envelope, writes one framed message, reads one framed reply, and turns the reply into
 * the response type or an exception. The public untyped SendAsync does the same for payloads the
 * caller has already serialized, and it returns failures in its result instead of throwing. All
 * exchanges share the single _pipe field and are serialized by _mutex, so only one request is in
 * flight at a time. The pipe is opened lazily by EnsureConnectedAsync, checked with
 * PipeServerTrust.Verify before it is stored, and dropped by Disconnect after transport errors or
 * cancellation so that the next call reconnects.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// Implementación IPC para el cliente (named pipe). Envía comandos JSON y
/// métodos tipados hacia LanteLin.Service.
/// </summary>
public sealed class NamedPipeScanControlClient
    : IScanControlClient, IAsyncDisposable, IQuarantineClient, ILicenseClient, IProductUpdateClient,
      IRealtimeStatusClient, ISettingsClient, IServiceControlClient, IVulnerabilityAssessmentClient,
      IStartupProtectionClient, ITamperProtectionClient, IWifiScannerClient, IWebProtectionClient,
      IFirewallClient, IPatchMonitoringClient, ITamperHardeningClient, IDataProtectionClient,
      ISystemSecurityClient, IBackupClient, IDeviceHealthClient, IUsbClient, IReportClient,
      IClamAvStatusClient, IAuthorizationClient, IProtectedCommandChannel, ISecurityUtilityClient,
      IApplicationInventoryClient, ISecurityBaselineClient, IPrivacyClient, IMaintenanceClient,
      IActionCenterClient, IScanIntelligenceClient, ITimelineClient, IRemediationClient,
      IReportPackClient, ISchedulerClient, IThreatDashboardClient, IDiagnosticsClient,
      IConfigurationClient, IOperationsClient, IEmailProtectionClient, IChannelProtectionClient,
      IExploitProtectionClient, IBootTimeProtectionClient, IKernelEvidenceClient, IDetectionClient,
      INetworkEvidenceClient, INetworkIdsClient, INetworkPreventionClient, ICloudProtectionClient,
      IDarkWebClient, IParentalControlClient, IExclusionClient, IScanHistoryClient
{
    /// <summary>
    /// Fixed at construction. Every reconnect in EnsureConnectedAsync opens this same name on the
    /// local machine.
    /// </summary>
    private readonly string _pipeName;
    /// <summary>
    /// Passed unchanged to NamedPipeClientStream.ConnectAsync on every attempt. A value of -1
    /// (Timeout.Infinite) waits without limit. Any other negative value makes ConnectAsync throw
    /// ArgumentOutOfRangeException at connect time rather than here, because the constructor does
    /// not check it.
    /// </summary>
    private readonly int _connectTimeoutMs;
    /// <summary>
    /// Null until the first successful connection and again after Disconnect. It is only assigned a
    /// pipe that has already connected and passed PipeServerTrust.Verify, and it is only assigned
    /// while _mutex is held.
    /// </summary>
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Binary lock that guards _pipe and the whole write-then-read exchange. Each call writes one
    /// frame and then takes the next frame as its reply. Without this lock, two overlapping calls
    /// on the shared pipe could interleave their frames or read each other's replies.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>
    /// The pipe name defaults to "LanteLin.Control" when null. The connect timeout is in
    /// milliseconds and applies to each connection attempt, not to each request.
    /// </summary>
    public NamedPipeScanControlClient(string? pipeName = null, int connectTimeoutMs = 2_000)
    {
        // Only null falls back to the default name. An empty string is kept exactly as given.
        _pipeName = pipeName ?? "LanteLin.Control";
        _connectTimeoutMs = connectTimeoutMs;
    }

    /// <summary>
    /// Read without taking _mutex, so the value is a snapshot that can change as soon as it is
    /// returned. NamedPipeClientStream.IsConnected reflects the last known state, so a pipe whose
    /// server has gone away can still report true until an I/O call fails. It returns false before
    /// the first connection and after Disconnect.
    /// </summary>
    public bool IsConnected => _pipe?.IsConnected == true;

    public async Task<bool> TryConnectAsync(CancellationToken cancellationToken)
    {
        // The wait sits before the try block on purpose. If the wait is cancelled, the semaphore
        // was never acquired, so the finally must not run. Releasing a SemaphoreSlim(1, 1) that is
        // already at its maximum count of 1 would throw SemaphoreFullException.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns immediately if the current pipe still reports connected, without contacting
            // the server again. So true means a verified pipe exists, not that the service
            // answered just now. Otherwise it opens, verifies and stores a new pipe.
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (ServiceUnavailableException)
        {
            // Only ServiceUnavailableException maps to false. That covers a connect timeout, an
            // I/O failure while connecting, and a failed server check. Cancellation and any other
            // exception still propagate to the caller.
            return false;
        }
        finally
        {
            // Runs on every path once the semaphore is held, including after a false result.
            _mutex.Release();
        }
    }

    /// <summary>
    /// Every typed wrapper below has the same shape: it pairs request and response types with an
    /// IpcCommand and delegates to the generic SendAsync. So each one throws IpcException when the
    /// service reports failure or sends no payload. It throws ServiceUnavailableException when the
    /// pipe cannot be opened, verified or used. On cancellation it throws
    /// OperationCanceledException and drops the connection.
    /// </summary>
    public Task<StartScanResponse> StartScanAsync(StartScanRequest request, CancellationToken cancellationToken)
        => SendAsync<StartScanRequest, StartScanResponse>(IpcCommand.StartScan, request, cancellationToken);

    /// <summary>
    /// The caller's request object is passed by reference and is only serialized after _mutex is
    /// acquired. If the caller changes the object while the call waits for the lock, the changed
    /// state is what gets sent.
    /// </summary>
    public Task<CancelScanResponse> CancelScanAsync(CancelScanRequest request, CancellationToken cancellationToken)
        => SendAsync<CancelScanRequest, CancelScanResponse>(IpcCommand.CancelScan, request, cancellationToken);

    /// <summary>
    /// The client keeps no scan state. A resume sent without an earlier pause, or a pause for an
    /// unknown scan, is forwarded as it is.
    /// </summary>
    public Task<PauseScanResponse> PauseScanAsync(PauseScanRequest request, CancellationToken cancellationToken)
        => SendAsync<PauseScanRequest, PauseScanResponse>(IpcCommand.PauseScan, request, cancellationToken);

    public Task<ResumeScanResponse> ResumeScanAsync(ResumeScanRequest request, CancellationToken cancellationToken)
        => SendAsync<ResumeScanRequest, ResumeScanResponse>(IpcCommand.ResumeScan, request, cancellationToken);

    /// <summary>
    /// Status polls also take _mutex. A poll issued while another call is still waiting for its
    /// reply queues behind that call and returns only after it finishes.
    /// </summary>
    public Task<GetScanStatusResponse> GetScanStatusAsync(GetScanStatusRequest request, CancellationToken cancellationToken)
        => SendAsync<GetScanStatusRequest, GetScanStatusResponse>(IpcCommand.GetScanStatus, request, cancellationToken);

    /// <summary>
    /// Parameterless listing calls build a new request record with no arguments on every call. The
    /// payload sent is whatever that record serializes to with its defaults.
    /// </summary>
    public Task<ListQuarantineResponse> ListQuarantineAsync(CancellationToken cancellationToken)
        => SendAsync<ListQuarantineRequest, ListQuarantineResponse>(IpcCommand.ListQuarantine, new ListQuarantineRequest(), cancellationToken);

    public Task<GetQuarantineItemResponse> GetQuarantineItemAsync(GetQuarantineItemRequest request, CancellationToken cancellationToken)
        => SendAsync<GetQuarantineItemRequest, GetQuarantineItemResponse>(IpcCommand.GetQuarantineItem, request, cancellationToken);

    /// <summary>
    /// Restore, delete and immediate quarantine forward caller-built request records untouched. No
    /// identifier or path is checked on this side.
    /// </summary>
    public Task<RestoreQuarantineResponse> RestoreQuarantineItemAsync(RestoreQuarantineRequest request, CancellationToken cancellationToken)
        => SendAsync<RestoreQuarantineRequest, RestoreQuarantineResponse>(IpcCommand.RestoreQuarantine, request, cancellationToken);

    public Task<DeleteQuarantineResponse> DeleteQuarantineItemAsync(DeleteQuarantineRequest request, CancellationToken cancellationToken)
        => SendAsync<DeleteQuarantineRequest, DeleteQuarantineResponse>(IpcCommand.DeleteQuarantine, request, cancellationToken);

    public Task<QuarantineNowResponse> QuarantineItemNowAsync(QuarantineNowRequest request, CancellationToken cancellationToken)
        => SendAsync<QuarantineNowRequest, QuarantineNowResponse>(IpcCommand.QuarantineNow, request, cancellationToken);

    // --- Exclusiones de escaneo (TD-10) ----------------------------------
    public Task<ListExclusionsResponse> ListExclusionsAsync(CancellationToken cancellationToken)
        => SendAsync<ListExclusionsRequest, ListExclusionsResponse>(IpcCommand.ListExclusions, new ListExclusionsRequest(), cancellationToken);

    /// <summary>
    /// Add and remove forward the caller's request as it is. Duplicate or unknown entries are not
    /// detected here; any failure the service reports arrives as IpcException.
    /// </summary>
    public Task<AddExclusionResponse> AddExclusionAsync(AddExclusionRequest request, CancellationToken cancellationToken)
        => SendAsync<AddExclusionRequest, AddExclusionResponse>(IpcCommand.AddExclusion, request, cancellationToken);

    public Task<RemoveExclusionResponse> RemoveExclusionAsync(RemoveExclusionRequest request, CancellationToken cancellationToken)
        => SendAsync<RemoveExclusionRequest, RemoveExclusionResponse>(IpcCommand.RemoveExclusion, request, cancellationToken);

    // --- Licencia y actualizaciones --------------------------------------
    public Task<GetLicenseInfoResponse> GetLicenseInfoAsync(CancellationToken cancellationToken)
        => SendAsync<GetLicenseInfoRequest, GetLicenseInfoResponse>(IpcCommand.GetLicenseInfo, new GetLicenseInfoRequest(), cancellationToken);

    /// <summary>
    /// Read-only status queries send a request with no arguments, so two calls in a row send
    /// identical payloads. Nothing is cached between them on this side.
    /// </summary>
    public Task<GetActivationStatusResponse> GetActivationStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetActivationStatusRequest, GetActivationStatusResponse>(IpcCommand.GetActivationStatus, new GetActivationStatusRequest(), cancellationToken);

    public Task<GenerateOfflineActivationRequestResponse> GenerateOfflineActivationRequestAsync(CancellationToken cancellationToken)
        => SendAsync<GenerateOfflineActivationRequestRequest, GenerateOfflineActivationRequestResponse>(IpcCommand.GenerateOfflineActivationRequest, new GenerateOfflineActivationRequestRequest(), cancellationToken);

    /// <summary>
    /// The certificate text is sent verbatim as a string inside the JSON payload. It is not read
    /// from disk or parsed on this side.
    /// </summary>
    public Task<ImportActivationCertificateResponse> ImportActivationCertificateAsync(string certificateContent, CancellationToken cancellationToken)
        => SendAsync<ImportActivationCertificateRequest, ImportActivationCertificateResponse>(IpcCommand.ImportActivationCertificate, new ImportActivationCertificateRequest(certificateContent), cancellationToken);

    public Task<GenerateDeactivationRequestResponse> GenerateDeactivationRequestAsync(CancellationToken cancellationToken)
        => SendAsync<GenerateDeactivationRequestRequest, GenerateDeactivationRequestResponse>(IpcCommand.GenerateDeactivationRequest, new GenerateDeactivationRequestRequest(), cancellationToken);

    /// <summary>
    /// Sends only the command and a request with no arguments. This method attaches no confirmation
    /// and no authorization token.
    /// </summary>
    public Task<DeactivateResponse> DeactivateAsync(CancellationToken cancellationToken)
        => SendAsync<DeactivateRequest, DeactivateResponse>(IpcCommand.Deactivate, new DeactivateRequest(), cancellationToken);

    /// <summary>
    /// Both strings go into ActivateOnlineRequest in this order: license key first, then device
    /// name. Null or empty values are not rejected here.
    /// </summary>
    public Task<ActivateOnlineResponse> ActivateOnlineAsync(string licenseKey, string deviceName, CancellationToken cancellationToken)
        => SendAsync<ActivateOnlineRequest, ActivateOnlineResponse>(IpcCommand.ActivateOnline, new ActivateOnlineRequest(licenseKey, deviceName), cancellationToken);

    public Task<AcknowledgeTrialNoticeResponse> AcknowledgeTrialNoticeAsync(CancellationToken cancellationToken)
        => SendAsync<AcknowledgeTrialNoticeRequest, AcknowledgeTrialNoticeResponse>(IpcCommand.AcknowledgeTrialNotice, new AcknowledgeTrialNoticeRequest(), cancellationToken);

    public Task<GetUpdateStatusResponse> GetUpdateStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetUpdateStatusRequest, GetUpdateStatusResponse>(IpcCommand.GetUpdateStatus, new GetUpdateStatusRequest(), cancellationToken);

    /// <summary>
    /// Checking and reading the update status are separate round trips. Calling this does not
    /// refresh any value that GetUpdateStatusAsync returned earlier.
    /// </summary>
    public Task<CheckForUpdatesResponse> CheckForUpdatesAsync(CancellationToken cancellationToken)
        => SendAsync<CheckForUpdatesRequest, CheckForUpdatesResponse>(IpcCommand.CheckForUpdates, new CheckForUpdatesRequest(), cancellationToken);

    /// <summary>
    /// The install and approve calls each carry only the release identifier. Nothing in this client
    /// links an approval to a later install of the same id.
    /// </summary>
    public Task<InstallUpdateResponse> InstallUpdateAsync(string releaseId, CancellationToken cancellationToken)
        => SendAsync<InstallUpdateRequest, InstallUpdateResponse>(IpcCommand.InstallUpdate, new InstallUpdateRequest(releaseId), cancellationToken);

    public Task<ApproveUpdateResponse> ApproveUpdateAsync(string releaseId, CancellationToken cancellationToken)
        => SendAsync<ApproveUpdateRequest, ApproveUpdateResponse>(IpcCommand.ApproveUpdate, new ApproveUpdateRequest(releaseId), cancellationToken);

    /// <summary>
    /// The channel name and the auto-check flag travel together in one request. To change only one
    /// of them, the caller must still send the current value of the other.
    /// </summary>
    public Task<SetUpdateChannelResponse> SetUpdateChannelAsync(string channel, bool autoCheck, CancellationToken cancellationToken)
        => SendAsync<SetUpdateChannelRequest, SetUpdateChannelResponse>(IpcCommand.SetUpdateChannel, new SetUpdateChannelRequest(channel, autoCheck), cancellationToken);

    /// <summary>
    /// The idle time is a count of milliseconds, forwarded as given; for example, 90_000 reports a
    /// minute and a half of inactivity. Negative values are not rejected here.
    /// </summary>
    public Task<ReportUserActivityResponse> ReportUserActivityAsync(long idleMilliseconds, CancellationToken cancellationToken)
        => SendAsync<ReportUserActivityRequest, ReportUserActivityResponse>(IpcCommand.ReportUserActivity, new ReportUserActivityRequest(idleMilliseconds), cancellationToken);

    // --- Protección en tiempo real ---------------------------------------
    public Task<GetRealtimeStatusResponse> GetRealtimeStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetRealtimeStatusRequest, GetRealtimeStatusResponse>(IpcCommand.GetRealtimeStatus, new GetRealtimeStatusRequest(), cancellationToken);

    // --- Configuración ----------------------------------------------------
    public Task<GetSettingsResponse> GetSettingsAsync(CancellationToken cancellationToken)
        => SendAsync<GetSettingsRequest, GetSettingsResponse>(IpcCommand.GetSettings, new GetSettingsRequest(), cancellationToken);

    /// <summary>
    /// Save and import take the caller's whole request object. Reset and export send requests with
    /// no arguments.
    /// </summary>
    public Task<SaveSettingsResponse> SaveSettingsAsync(SaveSettingsRequest request, CancellationToken cancellationToken)
        => SendAsync<SaveSettingsRequest, SaveSettingsResponse>(IpcCommand.SaveSettings, request, cancellationToken);

    public Task<ResetSettingsResponse> ResetSettingsAsync(CancellationToken cancellationToken)
        => SendAsync<ResetSettingsRequest, ResetSettingsResponse>(IpcCommand.ResetSettings, new ResetSettingsRequest(), cancellationToken);

    /// <summary>
    /// The exported settings come back inside a single reply frame, decoded into
    /// ExportSettingsResponse like any other typed reply.
    /// </summary>
    public Task<ExportSettingsResponse> ExportSettingsAsync(CancellationToken cancellationToken)
        => SendAsync<ExportSettingsRequest, ExportSettingsResponse>(IpcCommand.ExportSettings, new ExportSettingsRequest(), cancellationToken);

    public Task<ImportSettingsResponse> ImportSettingsAsync(ImportSettingsRequest request, CancellationToken cancellationToken)
        => SendAsync<ImportSettingsRequest, ImportSettingsResponse>(IpcCommand.ImportSettings, request, cancellationToken);

    // --- Control del servicio --------------------------------------------
    public Task<GetServiceStatusResponse> GetServiceStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetServiceStatusRequest, GetServiceStatusResponse>(IpcCommand.GetServiceStatus, new GetServiceStatusRequest(), cancellationToken);

    /// <summary>
    /// Start, stop and restart all send the same ServiceControlRequest with no arguments and read
    /// the same ServiceControlResponse type. Only the IpcCommand value tells them apart.
    /// </summary>
    public Task<ServiceControlResponse> StartServiceAsync(CancellationToken cancellationToken)
        => SendAsync<ServiceControlRequest, ServiceControlResponse>(IpcCommand.StartService, new ServiceControlRequest(), cancellationToken);

    /// <summary>
    /// If the server end of the pipe goes away after this call, the next call's
    /// EnsureConnectedAsync tries to reconnect. While no server is listening, that attempt throws
    /// ServiceUnavailableException once the connect timeout passes.
    /// </summary>
    public Task<ServiceControlResponse> StopServiceAsync(CancellationToken cancellationToken)
        => SendAsync<ServiceControlRequest, ServiceControlResponse>(IpcCommand.StopService, new ServiceControlRequest(), cancellationToken);

    public Task<ServiceControlResponse> RestartServiceAsync(CancellationToken cancellationToken)
        => SendAsync<ServiceControlRequest, ServiceControlResponse>(IpcCommand.RestartService, new ServiceControlRequest(), cancellationToken);

    // --- Evaluación de vulnerabilidades ----------------------------------
    public Task<RunVulnerabilityAssessmentResponse> RunVulnerabilityAssessmentAsync(CancellationToken cancellationToken)
        => SendAsync<RunVulnerabilityAssessmentRequest, RunVulnerabilityAssessmentResponse>(IpcCommand.RunVulnerabilityAssessment, new RunVulnerabilityAssessmentRequest(), cancellationToken);

    /// <summary>
    /// Returns whatever report the service holds; it does not trigger a new assessment.
    /// RunVulnerabilityAssessmentAsync is the call that sends the command that runs one.
    /// </summary>
    public Task<GetLastVulnerabilityReportResponse> GetLastVulnerabilityReportAsync(CancellationToken cancellationToken)
        => SendAsync<GetLastVulnerabilityReportRequest, GetLastVulnerabilityReportResponse>(IpcCommand.GetLastVulnerabilityReport, new GetLastVulnerabilityReportRequest(), cancellationToken);

    // --- Protección del arranque -----------------------------------------
    public Task<GetStartupProtectionStatusResponse> GetStartupProtectionStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetStartupProtectionStatusRequest, GetStartupProtectionStatusResponse>(IpcCommand.GetStartupProtectionStatus, new GetStartupProtectionStatusRequest(), cancellationToken);

    public Task<RescanStartupResponse> RescanStartupAsync(CancellationToken cancellationToken)
        => SendAsync<RescanStartupRequest, RescanStartupResponse>(IpcCommand.RescanStartup, new RescanStartupRequest(), cancellationToken);

    /// <summary>
    /// Accept and reset are separate commands with no arguments. This client keeps no baseline
    /// state, so repeated calls are each forwarded.
    /// </summary>
    public Task<AcceptStartupBaselineResponse> AcceptStartupBaselineAsync(CancellationToken cancellationToken)
        => SendAsync<AcceptStartupBaselineRequest, AcceptStartupBaselineResponse>(IpcCommand.AcceptStartupBaseline, new AcceptStartupBaselineRequest(), cancellationToken);

    public Task<ResetStartupBaselineResponse> ResetStartupBaselineAsync(CancellationToken cancellationToken)
        => SendAsync<ResetStartupBaselineRequest, ResetStartupBaselineResponse>(IpcCommand.ResetStartupBaseline, new ResetStartupBaselineRequest(), cancellationToken);

    /// <summary>
    /// max is copied into the request unchanged. This client applies no upper or lower bound, so
    /// zero or a negative count reaches the service as it is. The same holds for the other count
    /// arguments in this class.
    /// </summary>
    public Task<GetStartupBaselineAuditResponse> GetStartupBaselineAuditAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetStartupBaselineAuditRequest, GetStartupBaselineAuditResponse>(IpcCommand.GetStartupBaselineAudit, new GetStartupBaselineAuditRequest(max), cancellationToken);

    /// <summary>
    /// refresh is a plain flag forwarded in GetStartupReputationRequest. This method does not cache
    /// earlier replies in either case.
    /// </summary>
    public Task<GetStartupReputationResponse> GetStartupReputationAsync(bool refresh, CancellationToken cancellationToken)
        => SendAsync<GetStartupReputationRequest, GetStartupReputationResponse>(IpcCommand.GetStartupReputation, new GetStartupReputationRequest(refresh), cancellationToken);

    // --- Protección contra manipulación ----------------------------------
    public Task<GetTamperStatusResponse> GetTamperStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetTamperStatusRequest, GetTamperStatusResponse>(IpcCommand.GetTamperStatus, new GetTamperStatusRequest(), cancellationToken);

    public Task<RescanTamperResponse> RescanTamperAsync(CancellationToken cancellationToken)
        => SendAsync<RescanTamperRequest, RescanTamperResponse>(IpcCommand.RescanTamper, new RescanTamperRequest(), cancellationToken);

    /// <summary>
    /// The history limit is forwarded without a bound, the same as the other max arguments.
    /// </summary>
    public Task<GetWatchdogHistoryResponse> GetWatchdogHistoryAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetWatchdogHistoryRequest, GetWatchdogHistoryResponse>(IpcCommand.GetWatchdogHistory, new GetWatchdogHistoryRequest(max), cancellationToken);

    /// <summary>
    /// Apply and relax are independent commands with requests that take no arguments. Nothing on
    /// the client records which of them was sent last.
    /// </summary>
    public Task<ApplySelfDefenseHardeningResponse> ApplySelfDefenseHardeningAsync(CancellationToken cancellationToken)
        => SendAsync<ApplySelfDefenseHardeningRequest, ApplySelfDefenseHardeningResponse>(IpcCommand.ApplySelfDefenseHardening, new ApplySelfDefenseHardeningRequest(), cancellationToken);

    public Task<RelaxSelfDefenseHardeningResponse> RelaxSelfDefenseHardeningAsync(CancellationToken cancellationToken)
        => SendAsync<RelaxSelfDefenseHardeningRequest, RelaxSelfDefenseHardeningResponse>(IpcCommand.RelaxSelfDefenseHardening, new RelaxSelfDefenseHardeningRequest(), cancellationToken);

    /// <summary>
    /// maxAudit is forwarded as given. This method sends no separate request for the audit entries;
    /// the status and the audit come back in one response.
    /// </summary>
    public Task<GetSelfDefenseHardeningStatusResponse> GetSelfDefenseHardeningStatusAsync(int maxAudit, CancellationToken cancellationToken)
        => SendAsync<GetSelfDefenseHardeningStatusRequest, GetSelfDefenseHardeningStatusResponse>(IpcCommand.GetSelfDefenseHardeningStatus, new GetSelfDefenseHardeningStatusRequest(maxAudit), cancellationToken);

    // --- Escáner Wi-Fi ----------------------------------------------------
    public Task<GetWifiStatusResponse> GetWifiStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetWifiStatusRequest, GetWifiStatusResponse>(IpcCommand.GetWifiStatus, new GetWifiStatusRequest(), cancellationToken);

    public Task<RescanWifiResponse> RescanWifiAsync(CancellationToken cancellationToken)
        => SendAsync<RescanWifiRequest, RescanWifiResponse>(IpcCommand.RescanWifi, new RescanWifiRequest(), cancellationToken);

    // --- Protección web ---------------------------------------------------
    public Task<CheckUrlResponse> CheckUrlAsync(string url, CancellationToken cancellationToken)
        => SendAsync<CheckUrlRequest, CheckUrlResponse>(IpcCommand.CheckUrl, new CheckUrlRequest(url), cancellationToken);

    /// <summary>
    /// Allowlist calls carry only a domain string. Nothing normalizes it here, such as folding case
    /// or removing a scheme, so the service receives exactly what the caller passed.
    /// </summary>
    public Task<GetWebAllowlistResponse> GetWebAllowlistAsync(CancellationToken cancellationToken)
        => SendAsync<GetWebAllowlistRequest, GetWebAllowlistResponse>(IpcCommand.GetWebAllowlist, new GetWebAllowlistRequest(), cancellationToken);

    public Task<AddWebAllowlistResponse> AddWebAllowlistAsync(string domain, CancellationToken cancellationToken)
        => SendAsync<AddWebAllowlistRequest, AddWebAllowlistResponse>(IpcCommand.AddWebAllowlist, new AddWebAllowlistRequest(domain), cancellationToken);

    public Task<RemoveWebAllowlistResponse> RemoveWebAllowlistAsync(string domain, CancellationToken cancellationToken)
        => SendAsync<RemoveWebAllowlistRequest, RemoveWebAllowlistResponse>(IpcCommand.RemoveWebAllowlist, new RemoveWebAllowlistRequest(domain), cancellationToken);

    public Task<GetWebProtectionHistoryResponse> GetWebProtectionHistoryAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetWebProtectionHistoryRequest, GetWebProtectionHistoryResponse>(IpcCommand.GetWebProtectionHistory, new GetWebProtectionHistoryRequest(max), cancellationToken);

    /// <summary>
    /// Both the URL and the risk level are strings forwarded as given. The risk level is not mapped
    /// to an enum or checked on this side.
    /// </summary>
    public Task<RecordWebOverrideResponse> RecordWebOverrideAsync(string url, string riskLevel, CancellationToken cancellationToken)
        => SendAsync<RecordWebOverrideRequest, RecordWebOverrideResponse>(IpcCommand.RecordWebOverride, new RecordWebOverrideRequest(url, riskLevel), cancellationToken);

    public Task<GetWebProtectionHealthResponse> GetWebProtectionHealthAsync(CancellationToken cancellationToken)
        => SendAsync<GetWebProtectionHealthRequest, GetWebProtectionHealthResponse>(IpcCommand.GetWebProtectionHealth, new GetWebProtectionHealthRequest(), cancellationToken);

    /// <summary>
    /// The heartbeat takes the same locked exchange as every other call. It waits behind any
    /// request already in flight, so how often heartbeats arrive depends on other traffic on this
    /// client.
    /// </summary>
    public Task<ExtensionHeartbeatResponse> ExtensionHeartbeatAsync(CancellationToken cancellationToken)
        => SendAsync<ExtensionHeartbeatRequest, ExtensionHeartbeatResponse>(IpcCommand.ExtensionHeartbeat, new ExtensionHeartbeatRequest(), cancellationToken);

    // --- v1.2 Centro de protección de datos -------------------------------
    public Task<ShredFileResponse> ShredFileAsync(string path, int passes, CancellationToken cancellationToken)
        => SendAsync<ShredFileRequest, ShredFileResponse>(IpcCommand.ShredFile, new ShredFileRequest(path, passes), cancellationToken);

    /// <summary>
    /// max is only copied into GetShredHistoryRequest. This method applies no bound.
    /// </summary>
    public Task<GetShredHistoryResponse> GetShredHistoryAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetShredHistoryRequest, GetShredHistoryResponse>(IpcCommand.GetShredHistory, new GetShredHistoryRequest(max), cancellationToken);

    /// <summary>
    /// Folder scans send only the folder path. The whole result arrives in one reply frame, and
    /// _mutex stays held until that frame is read.
    /// </summary>
    public Task<ScanSensitiveFilesResponse> ScanSensitiveFilesAsync(string folder, CancellationToken cancellationToken)
        => SendAsync<ScanSensitiveFilesRequest, ScanSensitiveFilesResponse>(IpcCommand.ScanSensitiveFiles, new ScanSensitiveFilesRequest(folder), cancellationToken);

    public Task<ScanPiiResponse> ScanPiiAsync(string folder, CancellationToken cancellationToken)
        => SendAsync<ScanPiiRequest, ScanPiiResponse>(IpcCommand.ScanPii, new ScanPiiRequest(folder), cancellationToken);

    // --- v1.2 Evaluación + inventario de inicio ---------------------------
    public Task<GetSystemInfoResponse> GetSystemInfoAsync(CancellationToken cancellationToken)
        => SendAsync<GetSystemInfoRequest, GetSystemInfoResponse>(IpcCommand.GetSystemInfo, new GetSystemInfoRequest(), cancellationToken);

    /// <summary>
    /// These inventory and posture queries each use a request with no arguments, so each response
    /// reflects only what the service returns at the time of the call.
    /// </summary>
    public Task<GetSecurityPostureResponse> GetSecurityPostureAsync(CancellationToken cancellationToken)
        => SendAsync<GetSecurityPostureRequest, GetSecurityPostureResponse>(IpcCommand.GetSecurityPosture, new GetSecurityPostureRequest(), cancellationToken);

    public Task<GetStartupProgramsResponse> GetStartupProgramsAsync(CancellationToken cancellationToken)
        => SendAsync<GetStartupProgramsRequest, GetStartupProgramsResponse>(IpcCommand.GetStartupPrograms, new GetStartupProgramsRequest(), cancellationToken);

    public Task<GetServiceAuditResponse> GetServiceAuditAsync(CancellationToken cancellationToken)
        => SendAsync<GetServiceAuditRequest, GetServiceAuditResponse>(IpcCommand.GetServiceAudit, new GetServiceAuditRequest(), cancellationToken);

    // --- v1.3 Backup ------------------------------------------------------
    public Task<CreateBackupResponse> CreateBackupAsync(IReadOnlyList<string> folders, string destinationDir, CancellationToken cancellationToken)
        => SendAsync<CreateBackupRequest, CreateBackupResponse>(IpcCommand.CreateBackup, new CreateBackupRequest(folders, destinationDir), cancellationToken);

    /// <summary>
    /// The backup path comes first and the destination directory second, in the order of
    /// RestoreBackupRequest's constructor.
    /// </summary>
    public Task<RestoreBackupResponse> RestoreBackupAsync(string backupPath, string destinationDir, CancellationToken cancellationToken)
        => SendAsync<RestoreBackupRequest, RestoreBackupResponse>(IpcCommand.RestoreBackup, new RestoreBackupRequest(backupPath, destinationDir), cancellationToken);

    /// <summary>
    /// Both of these calls send only a directory string. Whether that directory exists is not
    /// checked on this side.
    /// </summary>
    public Task<ListBackupsResponse> ListBackupsAsync(string dir, CancellationToken cancellationToken)
        => SendAsync<ListBackupsRequest, ListBackupsResponse>(IpcCommand.ListBackups, new ListBackupsRequest(dir), cancellationToken);

    public Task<GetBackupHealthResponse> GetBackupHealthAsync(string dir, CancellationToken cancellationToken)
        => SendAsync<GetBackupHealthRequest, GetBackupHealthResponse>(IpcCommand.GetBackupHealth, new GetBackupHealthRequest(dir), cancellationToken);

    // --- v1.3 Estado de salud + notificaciones ----------------------------
    public Task<GetDeviceHealthResponse> GetDeviceHealthAsync(CancellationToken cancellationToken)
        => SendAsync<GetDeviceHealthRequest, GetDeviceHealthResponse>(IpcCommand.GetDeviceHealth, new GetDeviceHealthRequest(), cancellationToken);

    // --- v1.3 Control USB -------------------------------------------------
    public Task<GetUsbInventoryResponse> GetUsbInventoryAsync(CancellationToken cancellationToken)
        => SendAsync<GetUsbInventoryRequest, GetUsbInventoryResponse>(IpcCommand.GetUsbInventory, new GetUsbInventoryRequest(), cancellationToken);

    public Task<GetUsbPolicyResponse> GetUsbPolicyAsync(CancellationToken cancellationToken)
        => SendAsync<GetUsbPolicyRequest, GetUsbPolicyResponse>(IpcCommand.GetUsbPolicy, new GetUsbPolicyRequest(), cancellationToken);

    /// <summary>
    /// The caller's UsbPolicyDto is wrapped unchanged. It is serialized only once the lock is held,
    /// so the policy sent is its state at that moment.
    /// </summary>
    public Task<SetUsbPolicyResponse> SetUsbPolicyAsync(UsbPolicyDto policy, CancellationToken cancellationToken)
        => SendAsync<SetUsbPolicyRequest, SetUsbPolicyResponse>(IpcCommand.SetUsbPolicy, new SetUsbPolicyRequest(policy), cancellationToken);

    /// <summary>
    /// The audit count is forwarded without a bound.
    /// </summary>
    public Task<GetUsbAuditResponse> GetUsbAuditAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetUsbAuditRequest, GetUsbAuditResponse>(IpcCommand.GetUsbAudit, new GetUsbAuditRequest(max), cancellationToken);

    // --- v1.4 Hardening instalador/operaciones/licencia/post-install -----
    public Task<GetProductHealthResponse> GetProductHealthAsync(CancellationToken cancellationToken)
        => SendAsync<GetProductHealthRequest, GetProductHealthResponse>(IpcCommand.GetProductHealth, new GetProductHealthRequest(), cancellationToken);

    /// <summary>
    /// The bundle is returned in a single typed response like every other call. Nothing here
    /// streams it or writes it to disk.
    /// </summary>
    public Task<GetSupportBundleResponse> GetSupportBundleAsync(CancellationToken cancellationToken)
        => SendAsync<GetSupportBundleRequest, GetSupportBundleResponse>(IpcCommand.GetSupportBundle, new GetSupportBundleRequest(), cancellationToken);

    // --- v1.1 Portabilidad de configuración ------------------------------
    public Task<ExportConfigurationResponse> ExportConfigurationAsync(CancellationToken cancellationToken)
        => SendAsync<ExportConfigurationRequest, ExportConfigurationResponse>(IpcCommand.ExportConfiguration, new ExportConfigurationRequest(), cancellationToken);

    /// <summary>
    /// Import and compare take raw JSON text and wrap it in a request. The text then travels as a
    /// string field of that request, so this side does not check that it is valid JSON.
    /// </summary>
    public Task<ImportConfigurationResponse> ImportConfigurationAsync(string json, CancellationToken cancellationToken)
        => SendAsync<ImportConfigurationRequest, ImportConfigurationResponse>(IpcCommand.ImportConfiguration, new ImportConfigurationRequest(json), cancellationToken);

    /// <summary>
    /// Sends a request with no arguments, so the reset is issued without any confirmation step in
    /// this client.
    /// </summary>
    public Task<ResetConfigurationResponse> ResetConfigurationAsync(CancellationToken cancellationToken)
        => SendAsync<ResetConfigurationRequest, ResetConfigurationResponse>(IpcCommand.ResetConfiguration, new ResetConfigurationRequest(), cancellationToken);

    public Task<CompareConfigurationResponse> CompareConfigurationAsync(string json, CancellationToken cancellationToken)
        => SendAsync<CompareConfigurationRequest, CompareConfigurationResponse>(IpcCommand.CompareConfiguration, new CompareConfigurationRequest(json), cancellationToken);

    // --- v1.1 Operaciones históricas -------------------------------------
    public Task<GetOperationsOverviewResponse> GetOperationsOverviewAsync(CancellationToken cancellationToken)
        => SendAsync<GetOperationsOverviewRequest, GetOperationsOverviewResponse>(IpcCommand.GetOperationsOverview, new GetOperationsOverviewRequest(), cancellationToken);

    // --- v1.1 Packs de reporte -------------------------------------------
    public Task<GetReportPacksResponse> GetReportPacksAsync(CancellationToken cancellationToken)
        => SendAsync<GetReportPacksRequest, GetReportPacksResponse>(IpcCommand.GetReportPacks, new GetReportPacksRequest(), cancellationToken);

    /// <summary>
    /// Save takes a whole ReportPackDto. Delete and generate identify a pack only by its id string.
    /// </summary>
    public Task<SaveReportPackResponse> SaveReportPackAsync(ReportPackDto pack, CancellationToken cancellationToken)
        => SendAsync<SaveReportPackRequest, SaveReportPackResponse>(IpcCommand.SaveReportPack, new SaveReportPackRequest(pack), cancellationToken);

    public Task<DeleteReportPackResponse> DeleteReportPackAsync(string id, CancellationToken cancellationToken)
        => SendAsync<DeleteReportPackRequest, DeleteReportPackResponse>(IpcCommand.DeleteReportPack, new DeleteReportPackRequest(id), cancellationToken);

    /// <summary>
    /// Generation is a single request and reply, so the lock is held until the service answers and
    /// other calls on this client wait.
    /// </summary>
    public Task<GenerateReportPackResponse> GenerateReportPackAsync(string id, CancellationToken cancellationToken)
        => SendAsync<GenerateReportPackRequest, GenerateReportPackResponse>(IpcCommand.GenerateReportPack, new GenerateReportPackRequest(id), cancellationToken);

    // --- v1.1 Programador de tareas --------------------------------------
    public Task<GetScheduledTasksResponse> GetScheduledTasksAsync(CancellationToken cancellationToken)
        => SendAsync<GetScheduledTasksRequest, GetScheduledTasksResponse>(IpcCommand.GetScheduledTasks, new GetScheduledTasksRequest(), cancellationToken);

    /// <summary>
    /// The save call takes the whole ScheduledTaskDto. Delete and run-now carry only the task id.
    /// </summary>
    public Task<SaveScheduledTaskResponse> SaveScheduledTaskAsync(ScheduledTaskDto task, CancellationToken cancellationToken)
        => SendAsync<SaveScheduledTaskRequest, SaveScheduledTaskResponse>(IpcCommand.SaveScheduledTask, new SaveScheduledTaskRequest(task), cancellationToken);

    public Task<DeleteScheduledTaskResponse> DeleteScheduledTaskAsync(string id, CancellationToken cancellationToken)
        => SendAsync<DeleteScheduledTaskRequest, DeleteScheduledTaskResponse>(IpcCommand.DeleteScheduledTask, new DeleteScheduledTaskRequest(id), cancellationToken);

    /// <summary>
    /// Returns only after the single reply frame is read. _mutex is held for that entire wait.
    /// </summary>
    public Task<RunScheduledTaskNowResponse> RunScheduledTaskNowAsync(string id, CancellationToken cancellationToken)
        => SendAsync<RunScheduledTaskNowRequest, RunScheduledTaskNowResponse>(IpcCommand.RunScheduledTaskNow, new RunScheduledTaskNowRequest(id), cancellationToken);

    // --- v1.1 Panel de seguridad unificado -------------------------------
    public Task<GetThreatDashboardResponse> GetThreatDashboardAsync(CancellationToken cancellationToken)
        => SendAsync<GetThreatDashboardRequest, GetThreatDashboardResponse>(IpcCommand.GetThreatDashboard, new GetThreatDashboardRequest(), cancellationToken);

    // --- v1.6 Inteligencia de escaneo ------------------------------------
    public Task<GetScanIntelligenceResponse> GetScanIntelligenceAsync(CancellationToken cancellationToken)
        => SendAsync<GetScanIntelligenceRequest, GetScanIntelligenceResponse>(IpcCommand.GetScanIntelligence, new GetScanIntelligenceRequest(), cancellationToken);

    // --- v1.6 Línea de tiempo de seguridad -------------------------------
    public Task<GetSecurityTimelineResponse> GetSecurityTimelineAsync(string? category, string? minSeverity, int max, CancellationToken cancellationToken)
        => SendAsync<GetSecurityTimelineRequest, GetSecurityTimelineResponse>(IpcCommand.GetSecurityTimeline, new GetSecurityTimelineRequest(category, minSeverity, max), cancellationToken);

    // --- v1.6 Centro de remediación --------------------------------------
    public Task<GetRemediationCenterResponse> GetRemediationCenterAsync(CancellationToken cancellationToken)
        => SendAsync<GetRemediationCenterRequest, GetRemediationCenterResponse>(IpcCommand.GetRemediationCenter, new GetRemediationCenterRequest(), cancellationToken);

    /// <summary>
    /// Complete and ignore carry only the action id. An id the service rejects arrives here as
    /// IpcException, because the generic SendAsync throws when Success is false.
    /// </summary>
    public Task<CompleteRemediationResponse> CompleteRemediationAsync(string actionId, CancellationToken cancellationToken)
        => SendAsync<CompleteRemediationRequest, CompleteRemediationResponse>(IpcCommand.CompleteRemediation, new CompleteRemediationRequest(actionId), cancellationToken);

    public Task<IgnoreRemediationResponse> IgnoreRemediationAsync(string actionId, CancellationToken cancellationToken)
        => SendAsync<IgnoreRemediationRequest, IgnoreRemediationResponse>(IpcCommand.IgnoreRemediation, new IgnoreRemediationRequest(actionId), cancellationToken);

    // --- v1.3 Action Center ----------------------------------------------
    public Task<GetActionCenterResponse> GetActionCenterAsync(CancellationToken cancellationToken)
        => SendAsync<GetActionCenterRequest, GetActionCenterResponse>(IpcCommand.GetActionCenter, new GetActionCenterRequest(), cancellationToken);

    public Task<GetNotificationRulesResponse> GetNotificationRulesAsync(CancellationToken cancellationToken)
        => SendAsync<GetNotificationRulesRequest, GetNotificationRulesResponse>(IpcCommand.GetNotificationRules, new GetNotificationRulesRequest(), cancellationToken);

    /// <summary>
    /// The only input is the minimum severity string. It is wrapped first in NotificationRulesDto
    /// and then in SetNotificationRulesRequest, so this method can set the rules only through that
    /// one value.
    /// </summary>
    public Task<SetNotificationRulesResponse> SetNotificationRulesAsync(string minSeverity, CancellationToken cancellationToken)
        => SendAsync<SetNotificationRulesRequest, SetNotificationRulesResponse>(IpcCommand.SetNotificationRules, new SetNotificationRulesRequest(new NotificationRulesDto(minSeverity)), cancellationToken);

    /// <summary>
    /// Dismiss carries only the action id. Snooze adds a number of hours.
    /// </summary>
    public Task<DismissActionResponse> DismissActionAsync(string actionId, CancellationToken cancellationToken)
        => SendAsync<DismissActionRequest, DismissActionResponse>(IpcCommand.DismissAction, new DismissActionRequest(actionId), cancellationToken);

    /// <summary>
    /// hours is forwarded as given; for example, 24 asks for a one-day snooze. Zero and negative
    /// values are not rejected here.
    /// </summary>
    public Task<SnoozeActionResponse> SnoozeActionAsync(string actionId, int hours, CancellationToken cancellationToken)
        => SendAsync<SnoozeActionRequest, SnoozeActionResponse>(IpcCommand.SnoozeAction, new SnoozeActionRequest(actionId, hours), cancellationToken);

    /// <summary>
    /// The history count is forwarded without a bound.
    /// </summary>
    public Task<GetActionHistoryResponse> GetActionHistoryAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetActionHistoryRequest, GetActionHistoryResponse>(IpcCommand.GetActionHistory, new GetActionHistoryRequest(max), cancellationToken);

    // --- v1.3 Mantenimiento / Rendimiento --------------------------------
    public Task<MeasureTempCleanupResponse> MeasureTempCleanupAsync(CancellationToken cancellationToken)
        => SendAsync<MeasureTempCleanupRequest, MeasureTempCleanupResponse>(IpcCommand.MeasureTempCleanup, new MeasureTempCleanupRequest(), cancellationToken);

    /// <summary>
    /// Always builds CleanTempFilesRequest with the constant true. Callers of this method cannot
    /// pass any other value for that argument.
    /// </summary>
    public Task<CleanTempFilesResponse> CleanTempFilesAsync(CancellationToken cancellationToken)
        => SendAsync<CleanTempFilesRequest, CleanTempFilesResponse>(IpcCommand.CleanTempFiles, new CleanTempFilesRequest(true), cancellationToken);

    /// <summary>
    /// top is forwarded unchanged together with folder, and no bound is applied here.
    /// </summary>
    public Task<FindLargeFilesResponse> FindLargeFilesAsync(string folder, int top, CancellationToken cancellationToken)
        => SendAsync<FindLargeFilesRequest, FindLargeFilesResponse>(IpcCommand.FindLargeFiles, new FindLargeFilesRequest(folder, top), cancellationToken);

    /// <summary>
    /// Sends only the folder path. The whole result comes back in one reply frame.
    /// </summary>
    public Task<FindDuplicateFilesResponse> FindDuplicateFilesAsync(string folder, CancellationToken cancellationToken)
        => SendAsync<FindDuplicateFilesRequest, FindDuplicateFilesResponse>(IpcCommand.FindDuplicateFiles, new FindDuplicateFilesRequest(folder), cancellationToken);

    public Task<GetMaintenanceSummaryResponse> GetMaintenanceSummaryAsync(CancellationToken cancellationToken)
        => SendAsync<GetMaintenanceSummaryRequest, GetMaintenanceSummaryResponse>(IpcCommand.GetMaintenanceSummary, new GetMaintenanceSummaryRequest(), cancellationToken);

    // --- v1.3 Centro de privacidad web -----------------------------------
    public Task<GetBrowserPrivacyResponse> GetBrowserPrivacyAsync(CancellationToken cancellationToken)
        => SendAsync<GetBrowserPrivacyRequest, GetBrowserPrivacyResponse>(IpcCommand.GetBrowserPrivacy, new GetBrowserPrivacyRequest(), cancellationToken);

    public Task<GetPrivacyScoreResponse> GetPrivacyScoreAsync(CancellationToken cancellationToken)
        => SendAsync<GetPrivacyScoreRequest, GetPrivacyScoreResponse>(IpcCommand.GetPrivacyScore, new GetPrivacyScoreRequest(), cancellationToken);

    /// <summary>
    /// Takes the caller's whole request object, unlike the neighbouring privacy calls that take no
    /// parameters.
    /// </summary>
    public Task<CleanBrowserDataResponse> CleanBrowserDataAsync(CleanBrowserDataRequest request, CancellationToken cancellationToken)
        => SendAsync<CleanBrowserDataRequest, CleanBrowserDataResponse>(IpcCommand.CleanBrowserData, request, cancellationToken);

    // --- v1.3 Auditoría de configuración / software ----------------------
    public Task<GetSecurityBaselineResponse> GetSecurityBaselineAsync(CancellationToken cancellationToken)
        => SendAsync<GetSecurityBaselineRequest, GetSecurityBaselineResponse>(IpcCommand.GetSecurityBaseline, new GetSecurityBaselineRequest(), cancellationToken);

    public Task<GetSoftwareInventoryResponse> GetSoftwareInventoryAsync(CancellationToken cancellationToken)
        => SendAsync<GetSoftwareInventoryRequest, GetSoftwareInventoryResponse>(IpcCommand.GetSoftwareInventory, new GetSoftwareInventoryRequest(), cancellationToken);

    /// <summary>
    /// The change count is forwarded without a bound.
    /// </summary>
    public Task<GetSoftwareChangesResponse> GetSoftwareChangesAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetSoftwareChangesRequest, GetSoftwareChangesResponse>(IpcCommand.GetSoftwareChanges, new GetSoftwareChangesRequest(max), cancellationToken);

    /// <summary>
    /// Accept and reset carry no arguments. This client does not record which baseline is current.
    /// </summary>
    public Task<AcceptSoftwareBaselineResponse> AcceptSoftwareBaselineAsync(CancellationToken cancellationToken)
        => SendAsync<AcceptSoftwareBaselineRequest, AcceptSoftwareBaselineResponse>(IpcCommand.AcceptSoftwareBaseline, new AcceptSoftwareBaselineRequest(), cancellationToken);

    public Task<ResetSoftwareBaselineResponse> ResetSoftwareBaselineAsync(CancellationToken cancellationToken)
        => SendAsync<ResetSoftwareBaselineRequest, ResetSoftwareBaselineResponse>(IpcCommand.ResetSoftwareBaseline, new ResetSoftwareBaselineRequest(), cancellationToken);

    // --- v1.3 Centro de utilidades / firma digital ----------------------
    public Task<HashFileResponse> HashFileAsync(string path, string? expected, CancellationToken cancellationToken)
        => SendAsync<HashFileRequest, HashFileResponse>(IpcCommand.HashFileUtility, new HashFileRequest(path, expected), cancellationToken);

    /// <summary>
    /// HashFileAsync above uses IpcCommand.HashFileUtility, whose name differs from the method's
    /// name. The signature and certificate calls send only a path, which is not checked for
    /// existence here.
    /// </summary>
    public Task<VerifyFileSignatureResponse> VerifyFileSignatureAsync(string path, CancellationToken cancellationToken)
        => SendAsync<VerifyFileSignatureRequest, VerifyFileSignatureResponse>(IpcCommand.VerifyFileSignature, new VerifyFileSignatureRequest(path), cancellationToken);

    public Task<InspectCertificateResponse> InspectCertificateAsync(string path, CancellationToken cancellationToken)
        => SendAsync<InspectCertificateRequest, InspectCertificateResponse>(IpcCommand.InspectCertificate, new InspectCertificateRequest(path), cancellationToken);

    // --- v1.4 ClamAV (motor opcional) ------------------------------------
    public Task<GetClamAvStatusResponse> GetClamAvStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetClamAvStatusRequest, GetClamAvStatusResponse>(IpcCommand.GetClamAvStatus, new GetClamAvStatusRequest(), cancellationToken);

    /// <summary>
    /// The update runs as one request and reply, so this call holds the lock until the service
    /// answers, however long that takes.
    /// </summary>
    public Task<UpdateClamAvDefinitionsResponse> UpdateClamAvDefinitionsAsync(CancellationToken cancellationToken)
        => SendAsync<UpdateClamAvDefinitionsRequest, UpdateClamAvDefinitionsResponse>(IpcCommand.UpdateClamAvDefinitions, new UpdateClamAvDefinitionsRequest(), cancellationToken);

    // --- v1.4 Autorización protegida 🙏 ----------------------------------
    public Task<GetAuthorizationStatusResponse> GetAuthorizationStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetAuthorizationStatusRequest, GetAuthorizationStatusResponse>(IpcCommand.GetAuthorizationStatus, new GetAuthorizationStatusRequest(), cancellationToken);

    /// <summary>
    /// The new password is placed in the request as a plain string and serialized into the JSON
    /// payload written to the pipe.
    /// </summary>
    public Task<ConfigureAuthorizationPasswordResponse> ConfigureAuthorizationPasswordAsync(string newPassword, CancellationToken cancellationToken)
        => SendAsync<ConfigureAuthorizationPasswordRequest, ConfigureAuthorizationPasswordResponse>(IpcCommand.ConfigureAuthorizationPassword, new ConfigureAuthorizationPasswordRequest(newPassword), cancellationToken);

    /// <summary>
    /// The current password comes first and the new password second, matching
    /// ChangeAuthorizationPasswordRequest's constructor.
    /// </summary>
    public Task<ChangeAuthorizationPasswordResponse> ChangeAuthorizationPasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
        => SendAsync<ChangeAuthorizationPasswordRequest, ChangeAuthorizationPasswordResponse>(IpcCommand.ChangeAuthorizationPassword, new ChangeAuthorizationPasswordRequest(currentPassword, newPassword), cancellationToken);

    /// <summary>
    /// Only the current password is sent. Any refusal the service reports arrives as IpcException.
    /// </summary>
    public Task<RemoveAuthorizationPasswordResponse> RemoveAuthorizationPasswordAsync(string currentPassword, CancellationToken cancellationToken)
        => SendAsync<RemoveAuthorizationPasswordRequest, RemoveAuthorizationPasswordResponse>(IpcCommand.RemoveAuthorizationPassword, new RemoveAuthorizationPasswordRequest(currentPassword), cancellationToken);

    /// <summary>
    /// target is optional and is sent as null when absent. The typed calls throw IpcException on
    /// any failure the service reports. The public untyped SendAsync below returns such a failure
    /// in its result instead.
    /// </summary>
    public Task<AuthorizeOperationResponse> AuthorizeOperationAsync(ProtectedOperationId operation, string password, string? target, CancellationToken cancellationToken)
        => SendAsync<AuthorizeOperationRequest, AuthorizeOperationResponse>(IpcCommand.AuthorizeOperation, new AuthorizeOperationRequest(operation, password, target), cancellationToken);

    /// <summary>
    /// requirementId is a plain string; one possible source is the RequirementId that the untyped
    /// SendAsync places in ProtectedSendResult. It is sent along with the password.
    /// </summary>
    public Task<AuthorizeRequirementResponse> AuthorizeRequirementAsync(string requirementId, string password, CancellationToken cancellationToken)
        => SendAsync<AuthorizeRequirementRequest, AuthorizeRequirementResponse>(IpcCommand.AuthorizeRequirement, new AuthorizeRequirementRequest(requirementId, password), cancellationToken);

    /// <summary>
    /// Sends a request with no arguments. No password or token is attached by this method.
    /// </summary>
    public Task<AdminResetAuthorizationResponse> AdminResetAuthorizationAsync(CancellationToken cancellationToken)
        => SendAsync<AdminResetAuthorizationRequest, AdminResetAuthorizationResponse>(IpcCommand.AdminResetAuthorization, new AdminResetAuthorizationRequest(), cancellationToken);

    // --- v1.5 Protección del correo electrónico --------------------------
    public Task<ScanEmailResponse> ScanEmailAsync(ScanEmailRequest request, CancellationToken cancellationToken)
        => SendAsync<ScanEmailRequest, ScanEmailResponse>(IpcCommand.ScanEmail, request, cancellationToken);

    public Task<GetMailHistoryResponse> GetMailHistoryAsync(CancellationToken cancellationToken)
        => SendAsync<GetMailHistoryRequest, GetMailHistoryResponse>(IpcCommand.GetMailHistory, new GetMailHistoryRequest(), cancellationToken);

    // --- v1.5 Protección de mensajería / canales -------------------------
    public Task<ScanChannelFileResponse> ScanChannelFileAsync(ScanChannelFileRequest request, CancellationToken cancellationToken)
        => SendAsync<ScanChannelFileRequest, ScanChannelFileResponse>(IpcCommand.ScanChannelFile, request, cancellationToken);

    /// <summary>
    /// Files and links each take a caller-built request forwarded as it is. Status and history take
    /// a CommChannel value and need one round trip per channel.
    /// </summary>
    public Task<CheckChannelLinkResponse> CheckChannelLinkAsync(CheckChannelLinkRequest request, CancellationToken cancellationToken)
        => SendAsync<CheckChannelLinkRequest, CheckChannelLinkResponse>(IpcCommand.CheckChannelLink, request, cancellationToken);

    public Task<GetChannelStatusResponse> GetChannelStatusAsync(CommChannel channel, CancellationToken cancellationToken)
        => SendAsync<GetChannelStatusRequest, GetChannelStatusResponse>(IpcCommand.GetChannelStatus, new GetChannelStatusRequest(channel), cancellationToken);

    public Task<GetChannelHistoryResponse> GetChannelHistoryAsync(CommChannel channel, CancellationToken cancellationToken)
        => SendAsync<GetChannelHistoryRequest, GetChannelHistoryResponse>(IpcCommand.GetChannelHistory, new GetChannelHistoryRequest(channel), cancellationToken);

    // --- v1.5 Anti-Exploit ------------------------------------------------
    public Task<GetExploitProtectionStatusResponse> GetExploitProtectionStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetExploitProtectionStatusRequest, GetExploitProtectionStatusResponse>(IpcCommand.GetExploitProtectionStatus, new GetExploitProtectionStatusRequest(), cancellationToken);

    public Task<GetBehaviorAlertsResponse> GetBehaviorAlertsAsync(CancellationToken cancellationToken)
        => SendAsync<GetBehaviorAlertsRequest, GetBehaviorAlertsResponse>(IpcCommand.GetBehaviorAlerts, new GetBehaviorAlertsRequest(), cancellationToken);

    /// <summary>
    /// enabled is a plain flag. This method does not read back the resulting state;
    /// GetExploitProtectionStatusAsync is a separate call.
    /// </summary>
    public Task<SetBehaviorMonitorResponse> SetBehaviorMonitorAsync(bool enabled, CancellationToken cancellationToken)
        => SendAsync<SetBehaviorMonitorRequest, SetBehaviorMonitorResponse>(IpcCommand.SetBehaviorMonitor, new SetBehaviorMonitorRequest(enabled), cancellationToken);

    public Task<GetExploitHardeningOptionsResponse> GetExploitHardeningOptionsAsync(CancellationToken cancellationToken)
        => SendAsync<GetExploitHardeningOptionsRequest, GetExploitHardeningOptionsResponse>(IpcCommand.GetExploitHardeningOptions, new GetExploitHardeningOptionsRequest(), cancellationToken);

    /// <summary>
    /// optionId is forwarded as given. It is not checked here against the ids returned by
    /// GetExploitHardeningOptionsAsync.
    /// </summary>
    public Task<ApplyExploitHardeningResponse> ApplyExploitHardeningAsync(string optionId, CancellationToken cancellationToken)
        => SendAsync<ApplyExploitHardeningRequest, ApplyExploitHardeningResponse>(IpcCommand.ApplyExploitHardening, new ApplyExploitHardeningRequest(optionId), cancellationToken);

    // --- v1.5 Protección desde el arranque -------------------------------
    public Task<GetBootTimeStatusResponse> GetBootTimeStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetBootTimeStatusRequest, GetBootTimeStatusResponse>(IpcCommand.GetBootTimeStatus, new GetBootTimeStatusRequest(), cancellationToken);

    /// <summary>
    /// Sends a request with no arguments. Any limit on the number of sessions is not under the
    /// caller's control through this method.
    /// </summary>
    public Task<GetBootSessionHistoryResponse> GetBootSessionHistoryAsync(CancellationToken cancellationToken)
        => SendAsync<GetBootSessionHistoryRequest, GetBootSessionHistoryResponse>(IpcCommand.GetBootSessionHistory, new GetBootSessionHistoryRequest(), cancellationToken);

    // --- v1.5 Evidencia del driver de kernel -----------------------------
    public Task<GetKernelEvidenceResponse> GetKernelEvidenceAsync(CancellationToken cancellationToken)
        => SendAsync<GetKernelEvidenceRequest, GetKernelEvidenceResponse>(IpcCommand.GetKernelEvidence, new GetKernelEvidenceRequest(), cancellationToken);

    // --- v1.5 Motor de detección / inmunidad por hashes ------------------
    public Task<GetFindingsResponse> GetFindingsAsync(CancellationToken cancellationToken)
        => SendAsync<GetFindingsRequest, GetFindingsResponse>(IpcCommand.GetFindings, new GetFindingsRequest(), cancellationToken);

    /// <summary>
    /// maxCount, like max elsewhere, is copied into the request without a bound.
    /// </summary>
    public Task<GetScanHistoryResponse> GetScanHistoryAsync(int maxCount, CancellationToken cancellationToken)
        => SendAsync<GetScanHistoryRequest, GetScanHistoryResponse>(IpcCommand.GetScanHistory, new GetScanHistoryRequest(maxCount), cancellationToken);

    // --- v1.5 Motor de prevención de Red Avanzada ------------------------
    public Task<GetNetworkEvidenceResponse> GetNetworkEvidenceAsync(int recentLimit, CancellationToken cancellationToken)
        => SendAsync<GetNetworkEvidenceRequest, GetNetworkEvidenceResponse>(IpcCommand.GetNetworkEvidence, new GetNetworkEvidenceRequest(recentLimit), cancellationToken);

    // --- v1.5 Detección de red (Network IDS) -----------------------------
    public Task<GetFindingsResponse> GetNetworkIdsFindingsAsync(CancellationToken cancellationToken)
        => SendAsync<GetFindingsRequest, GetFindingsResponse>(IpcCommand.GetNetworkIdsFindings, new GetFindingsRequest(), cancellationToken);

    /// <summary>
    /// This is the only prevention mutation with its own response type. The caller builds the whole
    /// rule request.
    /// </summary>
    public Task<AddBlockRuleResponse> AddBlockRuleAsync(AddBlockRuleRequest request, CancellationToken cancellationToken)
        => SendAsync<AddBlockRuleRequest, AddBlockRuleResponse>(IpcCommand.AddBlockRule, request, cancellationToken);

    /// <summary>
    /// Removing a rule, switching prevention on or off, and clearing all blocks all read
    /// PreventionResultResponse.
    /// </summary>
    public Task<PreventionResultResponse> RemoveBlockRuleAsync(string ruleId, CancellationToken cancellationToken)
        => SendAsync<RemoveBlockRuleRequest, PreventionResultResponse>(IpcCommand.RemoveBlockRule, new RemoveBlockRuleRequest(ruleId), cancellationToken);

    public Task<PreventionResultResponse> SetPreventionEnabledAsync(bool enabled, CancellationToken cancellationToken)
        => SendAsync<SetPreventionEnabledRequest, PreventionResultResponse>(IpcCommand.SetPreventionEnabled, new SetPreventionEnabledRequest(enabled), cancellationToken);

    public Task<PreventionResultResponse> ClearAllBlocksAsync(CancellationToken cancellationToken)
        => SendAsync<ClearAllBlocksRequest, PreventionResultResponse>(IpcCommand.ClearAllBlocks, new ClearAllBlocksRequest(), cancellationToken);

    /// <summary>
    /// Status is fetched separately. The mutation calls above return only their own result record,
    /// not the full status.
    /// </summary>
    public Task<GetPreventionStatusResponse> GetPreventionStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetPreventionStatusRequest, GetPreventionStatusResponse>(IpcCommand.GetPreventionStatus, new GetPreventionStatusRequest(), cancellationToken);

    // --- v1.5 Protección en la nube --------------------------------------
    public Task<GetCloudProtectionStatusResponse> GetCloudProtectionStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetCloudProtectionStatusRequest, GetCloudProtectionStatusResponse>(IpcCommand.GetCloudProtectionStatus, new GetCloudProtectionStatusRequest(), cancellationToken);

    /// <summary>
    /// sha256 is sent exactly as given. Its length and hex format are not checked here.
    /// </summary>
    public Task<CheckHashReputationResponse> CheckHashReputationAsync(string sha256, CancellationToken cancellationToken)
        => SendAsync<CheckHashReputationRequest, CheckHashReputationResponse>(IpcCommand.CheckHashReputation, new CheckHashReputationRequest(sha256), cancellationToken);

    /// <summary>
    /// Several calls reuse GetFindingsRequest and GetFindingsResponse: the general findings call
    /// and the network, cloud, dark-web and parental variants. Only the IpcCommand value selects
    /// which set of findings the service returns.
    /// </summary>
    public Task<GetFindingsResponse> GetCloudReputationFindingsAsync(CancellationToken cancellationToken)
        => SendAsync<GetFindingsRequest, GetFindingsResponse>(IpcCommand.GetCloudReputationFindings, new GetFindingsRequest(), cancellationToken);

    public Task<SetCloudProtectionResponse> SetCloudProtectionAsync(SetCloudProtectionRequest request, CancellationToken cancellationToken)
        => SendAsync<SetCloudProtectionRequest, SetCloudProtectionResponse>(IpcCommand.SetCloudProtection, request, cancellationToken);

    // --- v1.5 Monitor de filtraciones (Internet Oscuro) ------------------
    public Task<GetDarkWebStatusResponse> GetDarkWebStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetDarkWebStatusRequest, GetDarkWebStatusResponse>(IpcCommand.GetDarkWebStatus, new GetDarkWebStatusRequest(), cancellationToken);

    /// <summary>
    /// consentGranted is forwarded exactly as passed. This method does not check it and sends the
    /// email address whether it is true or false.
    /// </summary>
    public Task<CheckBreachResponse> CheckBreachAsync(string email, bool consentGranted, CancellationToken cancellationToken)
        => SendAsync<CheckBreachRequest, CheckBreachResponse>(IpcCommand.CheckBreach, new CheckBreachRequest(email, consentGranted), cancellationToken);

    public Task<GetFindingsResponse> GetDarkWebFindingsAsync(CancellationToken cancellationToken)
        => SendAsync<GetFindingsRequest, GetFindingsResponse>(IpcCommand.GetDarkWebFindings, new GetFindingsRequest(), cancellationToken);

    // --- v1.5 Control Parental -------------------------------------------
    public Task<GetParentalStatusResponse> GetParentalStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetParentalStatusRequest, GetParentalStatusResponse>(IpcCommand.GetParentalStatus, new GetParentalStatusRequest(), cancellationToken);

    public Task<GetParentalPolicyResponse> GetParentalPolicyAsync(CancellationToken cancellationToken)
        => SendAsync<GetParentalPolicyRequest, GetParentalPolicyResponse>(IpcCommand.GetParentalPolicy, new GetParentalPolicyRequest(), cancellationToken);

    /// <summary>
    /// Both profile mutations read a ParentalPolicyMutationResponse. SetActiveProfileAsync sends
    /// only the profile id.
    /// </summary>
    public Task<ParentalPolicyMutationResponse> SetParentalProfileAsync(SetParentalProfileRequest request, CancellationToken cancellationToken)
        => SendAsync<SetParentalProfileRequest, ParentalPolicyMutationResponse>(IpcCommand.SetParentalProfile, request, cancellationToken);

    public Task<ParentalPolicyMutationResponse> SetActiveProfileAsync(string profileId, CancellationToken cancellationToken)
        => SendAsync<SetActiveProfileRequest, ParentalPolicyMutationResponse>(IpcCommand.SetActiveProfile, new SetActiveProfileRequest(profileId), cancellationToken);

    /// <summary>
    /// The destination is sent as the caller's string, with no parsing or normalization on this
    /// side.
    /// </summary>
    public Task<CheckDestinationResponse> CheckDestinationAsync(string destination, CancellationToken cancellationToken)
        => SendAsync<CheckDestinationRequest, CheckDestinationResponse>(IpcCommand.CheckDestination, new CheckDestinationRequest(destination), cancellationToken);

    /// <summary>
    /// ttlSeconds is nullable and is sent as null when the caller gives none; for example, 3600
    /// asks for a one-hour block. Zero and negative values are not rejected here.
    /// </summary>
    public Task<ApplyParentalBlockResponse> ApplyParentalBlockAsync(string destination, int? ttlSeconds, CancellationToken cancellationToken)
        => SendAsync<ApplyParentalBlockRequest, ApplyParentalBlockResponse>(IpcCommand.ApplyParentalBlock, new ApplyParentalBlockRequest(destination, ttlSeconds), cancellationToken);

    public Task<GetFindingsResponse> GetParentalFindingsAsync(CancellationToken cancellationToken)
        => SendAsync<GetFindingsRequest, GetFindingsResponse>(IpcCommand.GetParentalFindings, new GetFindingsRequest(), cancellationToken);

    // --- Motor de informes ------------------------------------------------
    public Task<GenerateReportResponse> GenerateReportAsync(ReportKind kind, ReportFormat format, CancellationToken cancellationToken)
        => SendAsync<GenerateReportRequest, GenerateReportResponse>(IpcCommand.GenerateReport, new GenerateReportRequest(kind, format), cancellationToken);

    public Task<GetReportScheduleResponse> GetReportScheduleAsync(CancellationToken cancellationToken)
        => SendAsync<GetReportScheduleRequest, GetReportScheduleResponse>(IpcCommand.GetReportSchedule, new GetReportScheduleRequest(), cancellationToken);

    /// <summary>
    /// The caller's ReportScheduleDto is wrapped unchanged and serialized once the lock is held.
    /// </summary>
    public Task<SetReportScheduleResponse> SetReportScheduleAsync(ReportScheduleDto schedule, CancellationToken cancellationToken)
        => SendAsync<SetReportScheduleRequest, SetReportScheduleResponse>(IpcCommand.SetReportSchedule, new SetReportScheduleRequest(schedule), cancellationToken);

    /// <summary>
    /// The history count is forwarded without a bound.
    /// </summary>
    public Task<GetReportHistoryResponse> GetReportHistoryAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetReportHistoryRequest, GetReportHistoryResponse>(IpcCommand.GetReportHistory, new GetReportHistoryRequest(max), cancellationToken);

    // --- Firewall ---------------------------------------------------------
    public Task<GetFirewallStatusResponse> GetFirewallStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetFirewallStatusRequest, GetFirewallStatusResponse>(IpcCommand.GetFirewallStatus, new GetFirewallStatusRequest(), cancellationToken);

    /// <summary>
    /// Get and refresh are separate commands. This client caches neither result.
    /// </summary>
    public Task<RefreshFirewallStatusResponse> RefreshFirewallStatusAsync(CancellationToken cancellationToken)
        => SendAsync<RefreshFirewallStatusRequest, RefreshFirewallStatusResponse>(IpcCommand.RefreshFirewallStatus, new RefreshFirewallStatusRequest(), cancellationToken);

    /// <summary>
    /// Takes the caller's filter request whole. Everything in it is serialized once the lock is
    /// held.
    /// </summary>
    public Task<GetFirewallRulesResponse> GetFirewallRulesAsync(GetFirewallRulesRequest request, CancellationToken cancellationToken)
        => SendAsync<GetFirewallRulesRequest, GetFirewallRulesResponse>(IpcCommand.GetFirewallRules, request, cancellationToken);

    public Task<GetFirewallAuditResponse> GetFirewallAuditAsync(int max, CancellationToken cancellationToken)
        => SendAsync<GetFirewallAuditRequest, GetFirewallAuditResponse>(IpcCommand.GetFirewallAudit, new GetFirewallAuditRequest(max), cancellationToken);

    /// <summary>
    /// The payload type here is FirewallRemediationRequestDto, sent directly rather than wrapped in
    /// a separate request record.
    /// </summary>
    public Task<ApplyFirewallRemediationResponse> ApplyFirewallRemediationAsync(FirewallRemediationRequestDto request, CancellationToken cancellationToken)
        => SendAsync<FirewallRemediationRequestDto, ApplyFirewallRemediationResponse>(IpcCommand.ApplyFirewallRemediation, request, cancellationToken);

    // --- Parches Windows --------------------------------------------------
    public Task<GetPatchStatusResponse> GetPatchStatusAsync(CancellationToken cancellationToken)
        => SendAsync<GetPatchStatusRequest, GetPatchStatusResponse>(IpcCommand.GetPatchStatus, new GetPatchStatusRequest(), cancellationToken);

    /// <summary>
    /// Rescanning and reading the status are separate round trips. A status read right after a
    /// rescan reflects whatever the service holds at that moment.
    /// </summary>
    public Task<RescanPatchesResponse> RescanPatchesAsync(CancellationToken cancellationToken)
        => SendAsync<RescanPatchesRequest, RescanPatchesResponse>(IpcCommand.RescanPatches, new RescanPatchesRequest(), cancellationToken);

    /// <summary>
    /// Envía un comando envolviendo un payload ya serializado (JSON) y opcionalmente un token de
    /// autorización 🙏. Usado por el canal protegido (comandos sensibles).
    /// </summary>
    public async Task<ProtectedSendResult> SendAsync(IpcCommand command, string? payloadJson, string? authorizationTokenId, CancellationToken cancellationToken)
    {
        // Same locking rule as in TryConnectAsync: the semaphore is acquired outside the try, so a
        // cancelled wait releases nothing.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Connection failures escape here as ServiceUnavailableException before any frame is
            // written. They are not turned into a ProtectedSendResult.
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            // payloadJson is used as given, already serialized by the caller, and may be null.
            // authorizationTokenId is set only on this path; the typed calls build IpcRequest
            // without one.
            var request = new IpcRequest(command, payloadJson, authorizationTokenId);
            try
            {
                // Only the envelope is serialized here. The payload string is embedded in it as it
                // is, without being parsed or re-encoded first.
                await IpcFraming.WriteMessageAsync(_pipe!, IpcJson.Serialize(request), cancellationToken).ConfigureAwait(false);
                // A null read becomes ServiceUnavailableException with a fixed message, so by type
                // alone callers cannot tell it apart from a failure to connect.
                var responseJson = await IpcFraming.ReadMessageAsync(_pipe!, cancellationToken).ConfigureAwait(false)
                    ?? throw new ServiceUnavailableException("The service closed the connection.");
                // Unlike the typed path, a false Success is not thrown. Success, Error and the raw
                // payload all go back to the caller.
                var response = IpcJson.Deserialize<IpcResponse>(responseJson);
                AuthorizationRequiredDto? required = null;
                // Only the payload of a failed reply is probed for an authorization request.
                // Successful replies are never parsed here.
                if (!response.Success && response.PayloadJson != null)
                {
                    try
                    {
                        // Any exception from this probe is swallowed. A payload of another shape,
                        // including one that is not JSON, simply produces no requirement.
                        var parsed = IpcJson.Deserialize<AuthorizationRequiredDto>(response.PayloadJson);
                        // Both conditions are needed. For example, a failed reply whose payload
                        // has AuthorizationRequired true and a non-empty RequirementId sets
                        // required. The same payload with an empty RequirementId, or with
                        // AuthorizationRequired false, leaves required null.
                        if (parsed.AuthorizationRequired && !string.IsNullOrEmpty(parsed.RequirementId)) required = parsed;
                    }
                    catch { /* el payload no es una petición de autorización */ }
                }
                // Error and PayloadJson pass through unchanged, even on success, so callers decode
                // the payload themselves.
                return new ProtectedSendResult(response.Success, response.Error, response.PayloadJson, required);
            }
            catch (IOException ex)
            {
                // Any I/O failure during the write or the read drops the pipe. The next call then
                // reconnects instead of reusing a stream that may hold a half-written frame.
                Disconnect();
                throw new ServiceUnavailableException("Lost connection to the service.", ex);
            }
            catch (OperationCanceledException)
            {
                // A cancelled exchange may leave a partial frame or an unread reply on the pipe.
                Disconnect();
                // Rethrown unchanged after disconnecting, so the caller sees cancellation, not
                // ServiceUnavailableException. TaskCanceledException is also caught here because
                // it derives from OperationCanceledException.
                throw;
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Holds _mutex from before connecting until the reply is decoded. Connecting, writing, reading
    /// and decoding therefore happen as one unit that no other call on this instance can interleave
    /// with.
    /// </summary>
    private async Task<TResponse> SendAsync<TRequest, TResponse>(IpcCommand command, TRequest request, CancellationToken cancellationToken)
    {
        // Acquired outside the try for the same reason as in TryConnectAsync: a cancelled wait
        // must not release.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If no verified pipe can be opened, this throws ServiceUnavailableException before
            // the request is serialized, and nothing is sent.
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);

            // Serialization happens after the lock is taken, so it captures the request object's
            // state at this moment. The resulting string is embedded in the envelope, which is
            // serialized again below, so each typed request is JSON-encoded twice.
            var payloadJson = IpcJson.Serialize(request);
            // No authorization token is passed, so typed calls never carry one. Commands that need
            // a token go through the public SendAsync overload.
            var message = new IpcRequest(command, payloadJson);

            try
            {
                // _pipe is not null here, because EnsureConnectedAsync either stored a verified
                // pipe or threw.
                await IpcFraming.WriteMessageAsync(_pipe!, IpcJson.Serialize(message), cancellationToken)
                    .ConfigureAwait(false);

                // An IOException raised inside this read is caught below and disconnects. The
                // ServiceUnavailableException thrown for a null read is not an IOException and
                // passes straight out.
                var responseJson = await IpcFraming.ReadMessageAsync(_pipe!, cancellationToken).ConfigureAwait(false)
                    ?? throw new ServiceUnavailableException("The service closed the connection.");
                var response = IpcJson.Deserialize<IpcResponse>(responseJson);
                // Any PayloadJson on a failed reply, including an authorization requirement, is
                // dropped on this path. Only the untyped SendAsync returns it.
                if (!response.Success)
                {
                    // A service failure keeps the connection. Only transport errors and cancellation disconnect.
                    throw new IpcException(response.Error ?? "Unknown IPC error.");
                }

                // A successful reply must still carry a payload. A null payload is treated as an
                // error and, like a service failure, leaves the connection open.
                if (response.PayloadJson is null)
                {
                    throw new IpcException("Empty IPC response payload.");
                }

                // Only IOException and OperationCanceledException disconnect. Any other exception
                // thrown while deserializing the reply propagates with the pipe kept.
                return IpcJson.Deserialize<TResponse>(response.PayloadJson);
            }
            catch (IOException ex)
            {
                // Wrapping the IOException lets callers catch one exception type for every case
                // where the service cannot be reached.
                Disconnect();
                throw new ServiceUnavailableException("Lost connection to the service.", ex);
            }
            catch (OperationCanceledException)
            {
                // A cancelled exchange may leave a partial frame or an unread reply on the pipe.
                Disconnect();
                throw;
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Must be called only while _mutex is held. It can dispose and replace _pipe, so an unlocked
    /// call could pull the stream out from under an exchange in progress.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        // The pattern covers both a null field and a disconnected pipe. A pipe that is still
        // connected is reused without checking the server again.
        if (_pipe is { IsConnected: true })
        {
            return;
        }

        // Disposes any stale pipe first, so the disconnected stream is released before its
        // replacement is stored.
        Disconnect();

        // The server name "." means the local machine. PipeOptions.Asynchronous makes connects,
        // reads and writes run as real asynchronous I/O. TokenImpersonationLevel.Impersonation
        // allows the server to impersonate this client's security context on the local system.
        var pipe = new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Impersonation);

        try
        {
            // Waits at most _connectTimeoutMs for a server to accept. Cancellation is not caught
            // in this method and reaches the caller as OperationCanceledException.
            await pipe.ConnectAsync(_connectTimeoutMs, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            // A timeout means no server instance accepted in time. The unconnected stream is
            // disposed before the error is mapped, so nothing is left in _pipe.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new ServiceUnavailableException("The LanteLin service is not running.", ex);
        }
        catch (IOException ex)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new ServiceUnavailableException("Could not connect to the LanteLin service.", ex);
        }

        // Verificar que el proceso remoto es realmente el servicio instalado antes de confiarle
        // ninguna operación.
        if (!PipeServerTrust.Verify(pipe))
        {
            // A pipe that connected but failed the check is disposed and never stored. _pipe stays
            // null, and the next call starts again from a new connection.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new ServiceUnavailableException(
                "The endpoint serving the LanteLin control pipe is not the installed LanteLin service.");
        }

        // Assigned only after every check has passed. This keeps the rule that a non-null _pipe
        // was verified when it connected.
        _pipe = pipe;
    }

    /// <summary>
    /// Always leaves _pipe null, even if Dispose throws. Exceptions from Dispose are swallowed so
    /// they cannot replace the error the caller is about to throw.
    /// </summary>
    private void Disconnect()
    {
        try
        {
            _pipe?.Dispose();
        }
        catch
        {
        }

        _pipe = null;
    }

    /// <summary>
    /// Waits without a token, so any exchange already in flight finishes before the pipe is closed.
    /// The semaphore is then disposed, so a second DisposeAsync or any later request throws
    /// ObjectDisposedException from SemaphoreSlim.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            Disconnect();
        }
        finally
        {
            _mutex.Release();
            // Runs after Release because calling Release on a disposed SemaphoreSlim throws
            // ObjectDisposedException.
            _mutex.Dispose();
        }
    }
}
