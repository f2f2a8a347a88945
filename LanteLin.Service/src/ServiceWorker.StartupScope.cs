using LanteLin.Contracts;
using LanteLin.Core.ActionCenter;
using LanteLin.Core.Settings;
using LanteLin.Core.Timeline;

namespace LanteLin.Service;

public sealed partial class ServiceWorker
{
    /// <summary>
    /// State the composition root builds once at start-up and the callbacks it hands to handlers,
    /// timers and monitors. Slots a callback reads late (handlers built further down, the update
    /// orchestrator) are read when the callback runs, not when it is handed out.
    /// </summary>
    private sealed class StartupScope
    {
        public ServiceWorker Worker = null!;
        public LanteLin.Core.Hosting.HostMode mode;
        public ISettingsStore settingsStore = null!;
        public SettingsSnapshot settingsSnapshot = null!;
        public ServiceRuntimeConfiguration runtime = null!;
        public bool enableClamAv;
        public bool enableYara;
        public bool enableHeuristics;
        public bool enableAmsi;
        public string productVersion = "0.0.0";

        public LanteLin.Core.Licensing.MachineBoundInstallationIdProvider installationId = null!;

        public string updateProduct = string.Empty;
        public volatile string updateChannel = "stable";
        public string installedUpgradeCode = string.Empty;
        public volatile bool updateAutoCheck;
        public LanteLin.Core.Update.UserActivityMonitor userActivityMonitor = null!;
        public LanteLin.Core.Update.UpdateOrchestrator updateOrchestrator = null!;
        public volatile LanteLin.Core.Update.UpdateOrchestrator? updateOrchestratorRef;
        public Func<string, bool, Task> updatePersist = null!;

        public LanteLin.Core.Scanning.ScanCommandHandler scanHandler = null!;
        public LanteLin.Core.Quarantine.QuarantineCommandHandler quarantineHandler = null!;
        public LanteLin.Core.Settings.SettingsCommandHandler settingsCommandHandler = null!;
        public LanteLin.Core.Startup.StartupBaselineStore startupBaselineStore = null!;
        public LanteLin.Core.Startup.StartupProtectionService startupService = null!;
        public LanteLin.Core.WebProtection.WebProtectionCommandHandler webProtectionMgmtHandler = null!;
        public LanteLin.Core.DataProtection.DataProtectionCommandHandler dataProtectionHandler = null!;
        public LanteLin.Core.Firewall.FirewallService firewallService = null!;
        public LanteLin.Core.Firewall.FirewallCommandHandler firewallHandler = null!;
        public LanteLin.Core.PatchMonitoring.PatchCommandHandler patchHandler = null!;
        public LanteLin.Core.Watchdog.WatchdogHistoryCommandHandler watchdogHistoryHandler = null!;
        public LanteLin.Core.SystemSecurity.ISystemInfoProvider sysInfoProvider = null!;
        public LanteLin.Core.SystemSecurity.SystemSecurityCommandHandler systemSecurityHandler = null!;
        public LanteLin.Core.DeviceHealth.DeviceHealthCommandHandler deviceHealthHandler = null!;
        public LanteLin.Core.Usb.UsbCommandHandler usbHandler = null!;
        public LanteLin.Core.Baseline.SecurityBaselineCommandHandler baselineHandler = null!;
        public LanteLin.Core.Privacy.IBrowserPrivacyProvider privacyProvider = null!;
        public LanteLin.Core.Scanning.ClamAvStatusCommandHandler clamAvStatusHandler = null!;
        public LanteLin.Core.AppInventory.SoftwareBaselineStore softwareBaselineStore = null!;
        public LanteLin.Core.AppInventory.ApplicationInventoryCommandHandler appInventoryHandler = null!;
        public LanteLin.Core.ActionCenter.ActionCenterCommandHandler actionCenterHandler = null!;
        public LanteLin.Core.Reports.ReportPackStore reportPackStore = null!;
        public LanteLin.Core.Scheduling2.ScheduledTaskStore scheduledTaskStore = null!;
        public LanteLin.Core.Scheduling2.UnifiedSchedulerHandler schedulerHandler = null!;
        public LanteLin.Service.Drivers.IKernelDriverClient kernelDriverClient = null!;
        public CloudProtectionSettings cloudCfg = null!;
        public string preventionAuditLog = string.Empty;
        public LanteLin.Service.Drivers.NetworkPreventionService networkPreventionService = null!;

        // Late-bound: set to null first and filled further down the root; read through the getters.
        public LanteLin.Core.Timeline.ITimelineCommandHandler? timelineHandler;
        public LanteLin.Core.Remediation.IRemediationCommandHandler? remediationHandler;
        public LanteLin.Core.ExploitProtection.IExploitProtectionCommandHandler? exploitHandler;
        public LanteLin.Core.BootTime.IBootTimeProtectionCommandHandler? bootTimeHandler;
        public LanteLin.Core.KernelEvidence.IKernelEvidenceCommandHandler? kernelEvidenceHandler;
        public LanteLin.Core.NetworkEvidence.INetworkEvidenceCommandHandler? networkEvidenceHandler;
        public LanteLin.Core.NetworkPrevention.INetworkPreventionCommandHandler? networkPreventionHandler;
        public LanteLin.Core.Detection.IDetectionCommandHandler? detectionHandler;
        public LanteLin.Core.Detection.IDetectionCommandHandler? networkIdsHandler;
        public LanteLin.Core.Detection.IDetectionCommandHandler? cloudReputationFindingsHandler;
        public LanteLin.Core.Detection.IDetectionCommandHandler? darkWebFindingsHandler;
        public LanteLin.Core.Detection.IDetectionCommandHandler? parentalFindingsHandler;
        public LanteLin.Core.CloudIntelligence.Parental.IParentalControlCommandHandler? parentalHandler;

        // ── Product, update and idle ────────────────────────────────────────────

        public string GetProductVersion() => productVersion;

        public TimeSpan? SampleProcessIdleTime() => userActivityMonitor.IdleFor();

        /// <summary>Null until the orchestrator is published; then true while it downloads or installs.</summary>
        public bool? IsUpdateInProgress()
        {
            var orchestrator = updateOrchestratorRef;
            if (orchestrator is null) return null;
            var state = orchestrator.GetStatus().State;
            return state is LanteLin.Core.Update.UpdateUiState.Downloading or LanteLin.Core.Update.UpdateUiState.Installing;
        }

        public LanteLin.Core.Update.UpdateClientContext CreateUpdateClientContext() =>
            new(updateProduct, updateChannel, productVersion, installedUpgradeCode);

        /// <summary>Timer callback: checks only when auto-check is on; never throws (a throwing timer ends the process).</summary>
        public void OnUpdateCheckTimer(object? state)
        {
            try
            {
                if (!updateAutoCheck) return;
                var orchestrator = updateOrchestratorRef;
                if (orchestrator is null) return;
                _ = orchestrator.CheckAsync(CancellationToken.None).ContinueWith(
                    t => Worker._log.Warn($"[Update] Scheduled check failed: {t.Exception?.GetBaseException().Message}"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Worker._log.Warn($"[Update] Scheduled check could not start: {ex.Message}");
            }
        }

        public Task PersistUpdateSettingsAsync(string channel, bool autoCheck) =>
            PersistSettingsAsync(s => s with { Update = s.Update with { Channel = channel, AutoCheck = autoCheck } }, "update");

        public string GetUpdateChannel() => updateChannel;

        public bool GetUpdateAutoCheck() => updateAutoCheck;

        /// <summary>
        /// Applies a channel / auto-check change and persists it. The manifest URL was fixed when the
        /// orchestrator was built, so a new channel takes effect for checks after a restart.
        /// </summary>
        public void ApplyUpdateSettings(string channel, bool autoCheck)
        {
            if (!string.IsNullOrWhiteSpace(channel)) updateChannel = channel.Trim();
            updateAutoCheck = autoCheck;
            _ = updatePersist(updateChannel, autoCheck);
        }

        public void RegisterUserActivity(long idleMillis) =>
            userActivityMonitor.Report(TimeSpan.FromMilliseconds(Math.Max(0, idleMillis)));

        // ── Real-time, startup, firewall, posture, USB ──────────────────────────

        /// <summary>Script-protection (AMSI) state text for the real-time status.</summary>
        public string GetRealtimeDetail()
        {
            if (!enableAmsi) return "AMSI disabled";
            var health = Worker._amsiScanner?.Health;
            return health is null ? "AMSI enabled (not initialised)" : $"AMSI {health.State}: {health.Message}";
        }

        public async Task RunStartupPassAsync(CancellationToken cancellationToken)
        {
            var result = await startupService.ScanAsync(cancellationToken).ConfigureAwait(false);
            if (result.Changes.Count > 0)
                Worker._log.Warn($"[Startup] Live monitor: {result.Changes.Count} autorun change(s) against the baseline. {result.Message}");
        }

        /// <summary>The first firewall read is slow (COM); done once on a background thread. Never throws.</summary>
        public void WarmUpFirewall()
        {
            try { firewallService.ScanAsync(CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception ex) { Worker._log.Warn($"[Firewall] Warm-up read failed: {ex.Message}"); }
        }

        /// <summary>Product facts for the security posture: null where the fact is not known yet.</summary>
        public LanteLin.Core.SystemSecurity.SecurityPostureInputs BuildPostureInputs()
        {
            bool? realtime = runtime.Realtime.RealtimeEnabled ? Worker._realtimeMonitor?.IsRunning ?? false : false;
            var firewall = firewallService.LastResult?.Health.Status;
            bool? firewallHealthy = firewall switch
            {
                LanteLin.Core.Firewall.FirewallHealthStatus.Healthy => true,
                LanteLin.Core.Firewall.FirewallHealthStatus.Degraded => false,
                _ => null
            };
            return new LanteLin.Core.SystemSecurity.SecurityPostureInputs(realtime, firewallHealthy);
        }

        /// <summary>A removable drive was inserted and the policy asks for a scan: scan its root.</summary>
        public async Task OnUsbInsertedAsync(string driveRoot, CancellationToken cancellationToken)
        {
            var response = await scanHandler.StartScanAsync(
                new StartScanRequest(new ScanRequest(ScanType.Removable, driveRoot)), cancellationToken).ConfigureAwait(false);
            Worker._log.Info($"[Usb] Scan on insert of {driveRoot}: job {response.JobId}.");
        }

        // ── Late-bound handler getters (report snapshot provider) ───────────────

        public LanteLin.Core.Timeline.ITimelineCommandHandler GetTimelineHandler() => timelineHandler!;
        public LanteLin.Core.Remediation.IRemediationCommandHandler GetRemediationHandler() => remediationHandler!;
        public LanteLin.Core.ExploitProtection.IExploitProtectionCommandHandler GetExploitHandler() => exploitHandler!;
        public LanteLin.Core.BootTime.IBootTimeProtectionCommandHandler GetBootTimeHandler() => bootTimeHandler!;
        public LanteLin.Core.KernelEvidence.IKernelEvidenceCommandHandler GetKernelEvidenceHandler() => kernelEvidenceHandler!;
        public LanteLin.Core.Detection.IDetectionCommandHandler GetDetectionHandler() => detectionHandler!;
        public LanteLin.Core.NetworkEvidence.INetworkEvidenceCommandHandler GetNetworkEvidenceHandler() => networkEvidenceHandler!;
        public LanteLin.Core.Detection.IDetectionCommandHandler GetNetworkIdsHandler() => networkIdsHandler!;
        public LanteLin.Core.NetworkPrevention.INetworkPreventionCommandHandler GetNetworkPreventionHandler() => networkPreventionHandler!;
        public LanteLin.Core.Detection.IDetectionCommandHandler GetCloudReputationFindingsHandler() => cloudReputationFindingsHandler!;
        public LanteLin.Core.Detection.IDetectionCommandHandler GetDarkWebFindingsHandler() => darkWebFindingsHandler!;
        public LanteLin.Core.Detection.IDetectionCommandHandler GetParentalFindingsHandler() => parentalFindingsHandler!;

        // ── Action-centre sources ───────────────────────────────────────────────

        public async Task<IReadOnlyList<ActionItemDto>> PostureActionsAsync(CancellationToken cancellationToken) =>
            ActionMappers.FromPosture((await systemSecurityHandler.GetSecurityPostureAsync(new GetSecurityPostureRequest(), cancellationToken).ConfigureAwait(false)).Posture);

        public async Task<IReadOnlyList<ActionItemDto>> BaselineActionsAsync(CancellationToken cancellationToken) =>
            ActionMappers.FromBaseline((await baselineHandler.GetBaselineAsync(new GetSecurityBaselineRequest(), cancellationToken).ConfigureAwait(false)).Baseline);

        public async Task<IReadOnlyList<ActionItemDto>> FirewallActionsAsync(CancellationToken cancellationToken) =>
            ActionMappers.FromFirewall((await firewallHandler.GetStatusAsync(new GetFirewallStatusRequest(), cancellationToken).ConfigureAwait(false)).Status);

        /// <summary>Software updates: outdated applications from patch monitoring.</summary>
        public async Task<IReadOnlyList<ActionItemDto>> UpdateActionsAsync(CancellationToken cancellationToken) =>
            ActionMappers.FromPatch((await patchHandler.GetStatusAsync(new GetPatchStatusRequest(), cancellationToken).ConfigureAwait(false)).Status);

        public Task<IReadOnlyList<ActionItemDto>> PrivacyActionsAsync(CancellationToken cancellationToken) =>
            Task.FromResult(ActionMappers.FromPrivacy(LanteLin.Core.Privacy.PrivacyScore.Compute(privacyProvider.Audit())));

        public async Task<IReadOnlyList<ActionItemDto>> DeviceHealthActionsAsync(CancellationToken cancellationToken) =>
            ActionMappers.FromDeviceHealth((await deviceHealthHandler.GetAsync(new GetDeviceHealthRequest(), cancellationToken).ConfigureAwait(false)).Health);

        // ── Timeline sources ────────────────────────────────────────────────────

        public async Task<IReadOnlyList<TimelineEventDto>> QuarantineTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromQuarantine((await quarantineHandler.ListAsync(new ListQuarantineRequest(), cancellationToken).ConfigureAwait(false)).Items);

        public async Task<IReadOnlyList<TimelineEventDto>> UsbTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromUsb((await usbHandler.GetAuditAsync(new GetUsbAuditRequest(), cancellationToken).ConfigureAwait(false)).Items);

        public async Task<IReadOnlyList<TimelineEventDto>> SoftwareTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromSoftware((await appInventoryHandler.GetChangesAsync(new GetSoftwareChangesRequest(), cancellationToken).ConfigureAwait(false)).Audit);

        public async Task<IReadOnlyList<TimelineEventDto>> ActionTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromAction((await actionCenterHandler.GetHistoryAsync(new GetActionHistoryRequest(), cancellationToken).ConfigureAwait(false)).Items);

        public async Task<IReadOnlyList<TimelineEventDto>> ShredTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromShred((await dataProtectionHandler.GetShredHistoryAsync(new GetShredHistoryRequest(), cancellationToken).ConfigureAwait(false)).Items);

        public async Task<IReadOnlyList<TimelineEventDto>> FirewallTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromFirewall((await firewallHandler.GetAuditAsync(new GetFirewallAuditRequest(), cancellationToken).ConfigureAwait(false)).Records);

        public async Task<IReadOnlyList<TimelineEventDto>> BrowserTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromWeb((await webProtectionMgmtHandler.GetHistoryAsync(new GetWebProtectionHistoryRequest(), cancellationToken).ConfigureAwait(false)).Items);

        public async Task<IReadOnlyList<TimelineEventDto>> TamperTimelineAsync(CancellationToken cancellationToken) =>
            TimelineMappers.FromWatchdog((await watchdogHistoryHandler.GetHistoryAsync(new GetWatchdogHistoryRequest(100), cancellationToken).ConfigureAwait(false)).Items);

        // ── Scheduler mirror and threat dashboard ───────────────────────────────

        public ScheduledScanSettings GetScheduledScanSettings() => GetCurrentSettings().Scheduled;

        public async Task<IReadOnlyList<string>> BlockedDomainsAsync(CancellationToken cancellationToken) =>
            (await webProtectionMgmtHandler.GetHistoryAsync(new GetWebProtectionHistoryRequest(), cancellationToken).ConfigureAwait(false)).Items
                .Where(i => string.Equals(i.Action, "Blocked", StringComparison.OrdinalIgnoreCase))
                .Select(i => i.Host)
                .ToArray();

        public async Task<IReadOnlyList<string>> UsbEventsAsync(CancellationToken cancellationToken) =>
            (await usbHandler.GetAuditAsync(new GetUsbAuditRequest(), cancellationToken).ConfigureAwait(false)).Items
                .Select(i => i.Action + ": " + i.Detail)
                .ToArray();

        public async Task<int> OpenRemediationCountAsync(CancellationToken cancellationToken) =>
            remediationHandler is null
                ? 0
                : (await remediationHandler.GetAsync(new GetRemediationCenterRequest(), cancellationToken).ConfigureAwait(false)).Remediation.OpenCount;

        // ── Product health ──────────────────────────────────────────────────────

        public async Task<ComponentHealthDto> ScanEngineHealthAsync(CancellationToken cancellationToken)
        {
            var engines = new List<string>();
            if (enableClamAv) engines.Add("ClamAV");
            if (enableYara) engines.Add("YARA");
            if (enableHeuristics) engines.Add("Heuristics");
            if (enableAmsi) engines.Add("AMSI");
            if (!enableClamAv)
                return new ComponentHealthDto("Scan engines", engines.Count > 0 ? "Ok" : "Degraded",
                    engines.Count > 0 ? "Enabled: " + string.Join(", ", engines) : "No detection engine enabled.");
            var clam = (await clamAvStatusHandler.GetStatusAsync(new GetClamAvStatusRequest(), cancellationToken).ConfigureAwait(false)).Status;
            return new ComponentHealthDto("Scan engines", clam.Reachable ? "Ok" : "Degraded",
                $"Enabled: {string.Join(", ", engines)}; ClamAV {clam.State} ({clam.Message})");
        }

        public Task<ComponentHealthDto> RealtimeHealthAsync(CancellationToken cancellationToken)
        {
            if (!runtime.Realtime.RealtimeEnabled)
                return Task.FromResult(new ComponentHealthDto("Real-time protection", "Disabled", "Turned off in settings."));
            var monitor = Worker._realtimeMonitor;
            return Task.FromResult(monitor is { IsRunning: true }
                ? new ComponentHealthDto("Real-time protection", "Ok", $"Watching {runtime.Realtime.WatchedFolders.Count} folder(s).")
                : new ComponentHealthDto("Real-time protection", "Degraded", "Enabled but not running."));
        }

        public Task<ComponentHealthDto> LicenseHealthAsync(CancellationToken cancellationToken)
        {
            try
            {
                installationId.GetInstallationId();
                return Task.FromResult(new ComponentHealthDto("License", "Ok", "Installation identity available."));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ComponentHealthDto("License", "Degraded", "Installation identity unavailable: " + ex.Message));
            }
        }

        public Task<ComponentHealthDto> UpdateHealthAsync(CancellationToken cancellationToken)
        {
            var status = updateOrchestrator.GetStatus();
            var state = status.State is LanteLin.Core.Update.UpdateUiState.CouldNotVerify or LanteLin.Core.Update.UpdateUiState.InstallIncomplete
                ? "Degraded"
                : "Ok";
            return Task.FromResult(new ComponentHealthDto("Updates", state, $"{status.Message} (channel {updateChannel})"));
        }

        public Task<ComponentHealthDto> KernelDriverHealthAsync(CancellationToken cancellationToken)
        {
            var availability = kernelDriverClient.GetAvailability();
            return Task.FromResult(availability switch
            {
                LanteLin.Service.Drivers.KernelDriverAvailability.Available => new ComponentHealthDto("Kernel driver", "Ok", "Driver loaded."),
                LanteLin.Service.Drivers.KernelDriverAvailability.NotLoaded => new ComponentHealthDto("Kernel driver", "Disabled", "Driver not loaded; user-mode protection continues."),
                _ => new ComponentHealthDto("Kernel driver", "Degraded", "Driver " + availability + ".")
            });
        }

        /// <summary>Configuration summary for the support bundle: switches only, no paths, keys or endpoints.</summary>
        public Task<IReadOnlyDictionary<string, string>> CollectSupportBundleAsync(CancellationToken cancellationToken)
        {
            var settings = GetCurrentSettings();
            IReadOnlyDictionary<string, string> summary = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["hostMode"] = mode.ToString(),
                ["version"] = productVersion,
                ["updateProduct"] = updateProduct,
                ["updateChannel"] = updateChannel,
                ["updateAutoCheck"] = updateAutoCheck.ToString(),
                ["engines.clamav"] = enableClamAv.ToString(),
                ["engines.yara"] = enableYara.ToString(),
                ["engines.heuristics"] = enableHeuristics.ToString(),
                ["engines.amsi"] = enableAmsi.ToString(),
                ["realtime.enabled"] = runtime.Realtime.RealtimeEnabled.ToString(),
                ["realtime.running"] = (Worker._realtimeMonitor?.IsRunning ?? false).ToString(),
                ["scheduledScan.enabled"] = settings.Scheduled.Enabled.ToString(),
                ["cloudProtection.enabled"] = settings.CloudProtection.Enabled.ToString(),
                ["networkPrevention.enabled"] = settings.NetworkPrevention.Enabled.ToString(),
                ["settings.usedDefaults"] = settingsSnapshot.UsedDefaults.ToString(),
                ["settings.adjustments"] = settingsSnapshot.Adjustments.Count.ToString(),
                ["scheduler.tasks"] = scheduledTaskStore.All().Count.ToString(),
                ["reports.packs"] = reportPackStore.All().Count.ToString(),
                ["systemInfo.warm"] = sysInfoProvider.IsWarm.ToString()
            };
            return Task.FromResult(summary);
        }

        // ── Settings-backed callbacks ───────────────────────────────────────────

        public void OnBehaviorMonitorChanged(bool enabled) =>
            _ = PersistSettingsAsync(s => s with { BehaviorMonitor = s.BehaviorMonitor with { Enabled = enabled } }, "behavior monitor");

        /// <summary>The settings in effect: the last saved ones, else those read at start-up.</summary>
        public AppSettings GetCurrentSettings() => Worker._liveSettings ?? settingsSnapshot.Settings;

        /// <summary>
        /// The hash-reputation server at the request's endpoint, or at the saved one when the request
        /// names none; null when there is no endpoint, so cloud lookups stay "not configured".
        /// </summary>
        public LanteLin.Core.CloudIntelligence.ICloudReputationProvider? CreateCloudProvider(SetCloudProtectionRequest request)
        {
            string endpoint = string.IsNullOrWhiteSpace(request.Endpoint) ? cloudCfg.Endpoint : request.Endpoint;
            return string.IsNullOrWhiteSpace(endpoint)
                ? null
                : new LanteLin.Core.CloudIntelligence.HttpCloudReputationProvider(
                    Worker._cloudHttpClient!, endpoint, request.ApiKeyHeaderName, request.ApiKey);
        }

        public Task PersistCloudProtectionAsync(SetCloudProtectionRequest request, CancellationToken cancellationToken)
        {
            cloudCfg = cloudCfg with { Enabled = request.Enabled, ConsentGranted = request.ConsentGranted, Endpoint = request.Endpoint };
            var saved = cloudCfg;
            return PersistSettingsAsync(s => s with { CloudProtection = saved }, "cloud protection");
        }

        public void AppendPreventionAudit(string line)
        {
            try { File.AppendAllText(preventionAuditLog, $"{DateTimeOffset.UtcNow:o} {line}{Environment.NewLine}"); }
            catch { /* the audit is best-effort; blocking state never depends on it */ }
        }

        public void OnPreventionSnapshotChanged(NetworkPreventionSnapshot snapshot) =>
            _ = PersistSettingsAsync(s => s with
            {
                NetworkPrevention = s.NetworkPrevention with { Enabled = snapshot.Enabled, Rules = snapshot.Rules }
            }, "network prevention");

        /// <summary>Timer callback: keeps the prevention driver's dead-man switch fed. Never throws.</summary>
        public void OnPreventionHeartbeat(object? state)
        {
            try { networkPreventionService.Heartbeat(); }
            catch (Exception ex) { Worker._log.Warn($"[NetworkPrevention] Heartbeat failed: {ex.Message}"); }
        }

        private async Task PersistSettingsAsync(Func<AppSettings, AppSettings> change, string what)
        {
            try
            {
                var current = (await settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(false)).Settings;
                await settingsStore.SaveAsync(change(current), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Worker._log.Warn($"[Settings] Persisting {what} settings failed: {ex.Message}");
            }
        }

        // ── Protected-state snapshot for the authorization gate ─────────────────

        public async Task<SettingsDto?> GetSettingsSnapshotAsync(CancellationToken cancellationToken) =>
            (await settingsCommandHandler.GetAsync(new GetSettingsRequest(), cancellationToken).ConfigureAwait(false)).Settings;

        public async Task<UsbPolicyDto?> GetUsbPolicyAsync(CancellationToken cancellationToken) =>
            (await usbHandler.GetPolicyAsync(new GetUsbPolicyRequest(), cancellationToken).ConfigureAwait(false)).Policy;

        public Task<bool?> GetUpdateAutoCheckAsync(CancellationToken cancellationToken) => Task.FromResult<bool?>(updateAutoCheck);

        public async Task<IReadOnlyList<ParentalProfileDto>?> GetParentalProfilesAsync(CancellationToken cancellationToken) =>
            parentalHandler is null
                ? null
                : (await parentalHandler.GetPolicyAsync(new GetParentalPolicyRequest(), cancellationToken).ConfigureAwait(false)).Profiles;

        public async Task<string?> GetActiveParentalProfileIdAsync(CancellationToken cancellationToken) =>
            parentalHandler is null
                ? null
                : (await parentalHandler.GetPolicyAsync(new GetParentalPolicyRequest(), cancellationToken).ConfigureAwait(false)).ActiveProfileId;

        public Task<bool?> BaselineExistsAsync(string baselineType, CancellationToken cancellationToken) =>
            Task.FromResult<bool?>(baselineType switch
            {
                "startup" => startupBaselineStore.Load().Status == LanteLin.Core.Startup.BaselineLoadStatus.Loaded,
                "software" => softwareBaselineStore.Exists,
                _ => null
            });

        public async Task<IReadOnlyList<ScheduledTaskDto>?> GetScheduledTasksAsync(CancellationToken cancellationToken) =>
            (await schedulerHandler.GetTasksAsync(new GetScheduledTasksRequest(), cancellationToken).ConfigureAwait(false)).Tasks;

        public async Task<LanteLin.Core.Authorization.QuarantineTargetInfo?> GetQuarantineItemAsync(string id, CancellationToken cancellationToken)
        {
            var item = (await quarantineHandler.GetAsync(new GetQuarantineItemRequest(id), cancellationToken).ConfigureAwait(false)).Item;
            return item is null ? null : new LanteLin.Core.Authorization.QuarantineTargetInfo(item.OriginalPath, item.Sha256);
        }

        /// <summary>
        /// The category catalog shipped beside the service binaries (rules/parental/categories.json:
        /// host or IP → category ids); empty when the file is missing or unreadable.
        /// </summary>
        public static LanteLin.Core.CloudIntelligence.Parental.Providers.InMemoryCategoryCatalog LoadCategoryCatalog()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "rules", "parental", "categories.json");
                return new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, IReadOnlyList<string>>>(
                    File.ReadAllText(path))!);
            }
            catch
            {
                return new(new Dictionary<string, IReadOnlyList<string>>());
            }
        }
    }
}
