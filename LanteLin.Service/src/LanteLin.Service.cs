using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace LanteLin.Service;

public sealed partial class ServiceWorker : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var scope = new StartupScope();
        scope.Worker = this;
        scope.mode = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService()
            ? LanteLin.Core.Hosting.HostMode.Production
            : LanteLin.Core.Hosting.HostMode.DevConsole;
        _log = CreateLog();
        Console.WriteLine($"LanteLin 2.0 service starting (production runtime) [{scope.mode}].");
        _log.Info($"LanteLin 2.0 starting (production runtime); host mode = {scope.mode}.");
        // The identity guard is initialized only on Windows, before any settings are read.
        if (OperatingSystem.IsWindows())
        {
            LanteLin.Service.Ipc.ServiceExecutionIdentityGuard.Initialize();
        }

        string settingsPath = LanteLin.Core.Hosting.SettingsPathResolver.ForMode(scope.mode);
        scope.settingsStore = new LanteLin.Core.Settings.JsonSettingsStore(settingsPath);
        // The load may fall back to defaults. UsedDefaults and Adjustments report what happened,
        // and startup continues either way.
        scope.settingsSnapshot = await scope.settingsStore.LoadAsync(cancellationToken);
        Console.WriteLine(scope.settingsSnapshot.UsedDefaults
            ? $"  settings: using defaults ({scope.settingsSnapshot.Source})"
            : $"  settings: loaded from {scope.settingsSnapshot.Source}");
        if (scope.settingsSnapshot.UsedDefaults)
        {
            _log.Warn($"Settings file missing/invalid at {settingsPath}; using validated defaults.");
        }

        foreach (string note in scope.settingsSnapshot.Adjustments)
        {
            Console.WriteLine($"    settings note: {note}");
        }

        // Runtime values are bound once from the snapshot. Later steps read scope.runtime, not the
        // raw settings.
        scope.runtime = LanteLin.Core.Settings.ServiceSettingsBinder.Bind(scope.settingsSnapshot.Settings);

        // Any failure here, such as a locked settings file or an unwritable ProgramData folder, is
        // only logged. When the failure comes before the marker write, no marker exists and the
        // step runs again on the next start.
        try
        {
            string programDataRoot = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "LanteLin");
            string markerPath = Path.Combine(programDataRoot, "clamav", "provisioned.marker");
            // The trailing separator is trimmed so GetDirectoryName returns the parent of the
            // install folder. With the separator left on, it would return the install folder
            // itself and the bundled ClamAV folder would be looked for in the wrong place.
            string installParent = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\', '/'));
            bool bundledClamAv = installParent != null &&
                File.Exists(Path.Combine(installParent, "ClamAV", "clamd.exe"));
            // Both conditions must hold. With no marker this is a first run, and clamd.exe must
            // sit in a ClamAV folder next to the install directory. Without the bundled runtime
            // the setting is left as configured.
            if (!File.Exists(markerPath) && bundledClamAv)
            {
                if (!scope.runtime.EngineSelection.EnableClamAv)
                {
                    // The snapshot takes the saved settings too, so the settings handler's startup
                    // copy and the current-settings reads see ClamAV turned on as it is on disk.
                    var updatedSettings = scope.settingsSnapshot.Settings with
                    {
                        Engines = scope.settingsSnapshot.Settings.Engines with { ClamAvEnabled = true }
                    };
                    await scope.settingsStore.SaveAsync(updatedSettings, cancellationToken);
                    scope.settingsSnapshot = scope.settingsSnapshot with { Settings = updatedSettings };
                    // Rebinding here makes every later step that reads scope.runtime, including
                    // engine selection, the clamd supervisor and the startup report, see ClamAV as
                    // enabled on this run without waiting for a restart.
                    scope.runtime = LanteLin.Core.Settings.ServiceSettingsBinder.Bind(updatedSettings);
                    Console.WriteLine("  ClamAV: first-run default-on (bundled runtime present) — enabled + persisted.");
                    _log.Info("ClamAV enabled by default on first run (bundled runtime present).");
                }

                // The marker is written whether or not the setting had to be flipped, so the
                // default-on step happens at most once per machine. If the user later turns ClamAV
                // off, the marker keeps this block from turning it back on.
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
                await File.WriteAllTextAsync(markerPath, DateTimeOffset.UtcNow.ToString("o"), cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"ClamAV first-run default-on skipped: {ex.Message}");
        }

        foreach (string note in scope.runtime.EngineOverrideNotes)
        {
            Console.WriteLine($"    engine flag: {note}");
        }

        var fakeEngine = new LanteLin.Engines.Fake.FakeScanEngine();
        var clamdConfig = BuildClamdConfiguration();
        string clamdEndpoint = $"{clamdConfig.Host}:{clamdConfig.Port}";
        var clamAvEngine = new LanteLin.Engines.ClamAv.ClamAvScanEngine(clamdConfig);
        var yaraEngine = new LanteLin.Engines.Yara.YaraScanEngine();
        foreach (LanteLin.Engines.Abstractions.IScanEngine engine in
                 new LanteLin.Engines.Abstractions.IScanEngine[] { fakeEngine, clamAvEngine, yaraEngine })
        {
            Console.WriteLine($"  engine registered: {engine.DisplayName} (id={engine.Id}, available={engine.IsAvailable})");
        }

        try
        {
            // The health check is given 3 seconds, and any failure, including the timeout, is only
            // logged.
            using var healthTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var clamdHealth = await clamAvEngine.CheckHealthAsync(healthTimeout.Token);
            string versionPart = clamdHealth.Version != null ? $", version: {clamdHealth.Version}" : string.Empty;
            string messagePart = clamdHealth.Message != null ? $" — {clamdHealth.Message}" : string.Empty;
            Console.WriteLine($"  clamd health: {clamdHealth.State}{versionPart}{messagePart}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  clamd health check error: {ex.Message}");
            _log.Warn($"clamd health check error (non-fatal): {ex.Message}");
        }

        try
        {
            var yaraRules = new LanteLin.Engines.Yara.FileSystemYaraRuleRepository();
            // The rule check is given 2 seconds, and any failure is only logged.
            using var healthTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var yaraHealth = await yaraRules.CheckHealthAsync(healthTimeout.Token);
            string messagePart = yaraHealth.Message != null ? $" — {yaraHealth.Message}" : string.Empty;
            Console.WriteLine($"  yara rules: {yaraHealth.State} ({yaraHealth.RuleCount} rules){messagePart}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  yara rules check error: {ex.Message}");
            _log.Warn($"yara rules check error (non-fatal): {ex.Message}");
        }

        var hardener = new LanteLin.Core.Quarantine.BestEffortQuarantineHardener();
        string quarantineRoot;
        // If the ProgramData root cannot be created, the dev fallback root is used instead, and
        // later paths derive from whichever root won.
        try
        {
            quarantineRoot = LanteLin.Core.Quarantine.QuarantinePaths.ProductionRoot;
            Directory.CreateDirectory(quarantineRoot);
        }
        catch (Exception ex)
        {
            quarantineRoot = LanteLin.Core.Quarantine.QuarantinePaths.DevFallbackRoot;
            Console.WriteLine($"  quarantine: ProgramData root unavailable ({ex.Message}); using dev fallback.");
            _log.Warn($"Quarantine ProgramData root unavailable ({ex.Message}); using dev fallback.");
            Directory.CreateDirectory(quarantineRoot);
        }

        var hardening = hardener.Harden(quarantineRoot);
        Console.WriteLine($"  quarantine hardening: applied={hardening.Applied} ({hardening.Mode}) — {hardening.Message}");
        foreach (string line in LanteLin.Core.Hosting.ServiceStartupReport.Build(
                     scope.mode, settingsPath, scope.settingsSnapshot.UsedDefaults, scope.runtime, quarantineRoot))
        {
            _log.Info(line);
        }

        var quarantineStore = new LanteLin.Core.Quarantine.FileSystemQuarantineStore(quarantineRoot);
        quarantineStore.EnsureInitialized();
        // The key file sits inside the quarantine root, and GetOrCreateKey runs once here at
        // startup.
        var cipher = new LanteLin.Core.Quarantine.AesGcmQuarantineCipher(
            new LanteLin.Core.Quarantine.FileQuarantineKeyProvider(
                Path.Combine(quarantineRoot, "quarantine.key")).GetOrCreateKey());
        var metadataStore = new LanteLin.Core.Quarantine.JsonQuarantineMetadataStore(
            Path.Combine(quarantineRoot, "meta"));
        var fileMover = new LanteLin.Core.Quarantine.EncryptingQuarantineFileMover(quarantineStore, cipher);
        var quarantineService = new LanteLin.Core.Quarantine.QuarantineService(
            quarantineStore, fileMover, metadataStore,
            new LanteLin.Core.Quarantine.QuarantineOptions(quarantineRoot, scope.runtime.OnDemandAutoQuarantine));
        _quarantineService = quarantineService;
        Console.WriteLine(
            $"  quarantine store: {quarantineStore.Root} (encryption: {cipher.SchemeId}, on-demand auto-quarantine: {(scope.runtime.OnDemandAutoQuarantine ? "ON" : "off")})");

        // Exclusions follow the quarantine choice. When quarantine fell back to the dev root,
        // exclusions use their dev root as well, so both stores always sit in the same tier. The
        // comparison ignores case because Windows paths are case-insensitive.
        string exclusionRoot = string.Equals(
            quarantineRoot,
            LanteLin.Core.Quarantine.QuarantinePaths.ProductionRoot,
            StringComparison.OrdinalIgnoreCase)
            ? LanteLin.Core.Exclusions.ExclusionPaths.ProductionRoot
            : LanteLin.Core.Exclusions.ExclusionPaths.DevFallbackRoot;
        Directory.CreateDirectory(exclusionRoot);
        var exclusionAudit = new LanteLin.Core.Exclusions.FileExclusionAudit(
            LanteLin.Core.Exclusions.ExclusionPaths.AuditFile(exclusionRoot));
        var exclusionRepository = new LanteLin.Core.Exclusions.JsonExclusionRepository(
            LanteLin.Core.Exclusions.ExclusionPaths.StoreFile(exclusionRoot));
        var exclusionService = new LanteLin.Core.Exclusions.ExclusionService(exclusionRepository);
        string migrationMarker = Path.Combine(exclusionRoot, ".migrated");
        // Legacy folder migration runs once. The marker is written only after
        // MigrateLegacyFoldersAsync returns, so a failed migration leaves no marker and is tried
        // again on the next start.
        if (!File.Exists(migrationMarker))
        {
            try
            {
                int migrated = await LanteLin.Core.Exclusions.ExclusionMigration.MigrateLegacyFoldersAsync(
                    exclusionRepository, scope.runtime.Realtime.ExcludedFolders, exclusionAudit,
                    CancellationToken.None);
                await File.WriteAllTextAsync(migrationMarker, DateTimeOffset.UtcNow.ToString("o"));
                Console.WriteLine(
                    $"  exclusions: migrated {migrated} legacy folder(s) → canonical store (repository now authoritative).");
            }
            catch (Exception ex)
            {
                _log.Warn($"Exclusion migration error (non-fatal): {ex.Message}");
            }
        }

        // Refresh runs after migration so the service's view of the rules already contains any
        // folders just moved into the repository.
        await exclusionService.RefreshAsync(CancellationToken.None);
        var exclusionHandler = new LanteLin.Core.Exclusions.ExclusionCommandHandler(
            exclusionRepository, exclusionService, exclusionAudit);
        var exclusionRules = await exclusionRepository.ListAsync(CancellationToken.None);
        Console.WriteLine(
            $"  exclusions: {exclusionRules.Count} rule(s) active (store {LanteLin.Core.Exclusions.ExclusionPaths.StoreFile(exclusionRoot)})");

        scope.enableClamAv = scope.runtime.EngineSelection.EnableClamAv;
        scope.enableYara = scope.runtime.EngineSelection.EnableYara;
        bool enableNativeYara = scope.runtime.EngineSelection.EnableNativeYara;
        if (scope.enableClamAv)
        {
            string clamDataRoot = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "LanteLin");
            var provisioning = LanteLin.Engines.ClamAv.ClamdPathResolver.Resolve(
                AppContext.BaseDirectory, clamDataRoot, System.Environment.GetEnvironmentVariable,
                clamdConfig.Host, clamdConfig.Port);
            // The supervisor is created and started only when ClamAV is enabled, so
            // _clamdSupervisor stays null otherwise.
            _clamdSupervisor = new LanteLin.Service.Scanning.ClamdSupervisor(
                provisioning, clamdConfig.MaxScanSizeBytes, _log);
            _clamdSupervisor.Start();
            Console.WriteLine(
                $"  clamd supervisor: {_clamdSupervisor.StatusDetail} (binaries={provisioning.BinariesPresent}, db={provisioning.DatabasePresent})");
            _log.Info(
                $"ClamAV supervisor: {_clamdSupervisor.StatusDetail} (binaries={provisioning.BinariesPresent}, db={provisioning.DatabasePresent}).");
        }

        LanteLin.Engines.Abstractions.IVerdictScanEngine nativeYaraEngine = null;
        if (enableNativeYara)
        {
            // A start failure or timeout of the native host is reported but not fatal. The engine
            // is still built and scans report it as unavailable.
            string hostExe = ResolveNativeYaraHostExe();
            _nativeYaraClient = new LanteLin.Engines.Yara.NativeYaraHostClient(hostExe);
            try
            {
                using var startTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _nativeYaraClient.StartAsync(startTimeout.Token);
                Console.WriteLine($"  native yara host: started ({hostExe})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  native yara host: start failed — {ex.Message} (scans will report unavailable)");
            }

            nativeYaraEngine = new LanteLin.Engines.Yara.NativeYaraScanEngine(
                _nativeYaraClient, LoadCombinedYaraRuleTextAsync);
        }

        scope.enableHeuristics = scope.runtime.EngineSelection.EnableHeuristics;
        LanteLin.Engines.Abstractions.IVerdictScanEngine heuristicEngine = scope.enableHeuristics
            ? new LanteLin.Engines.Heuristics.HeuristicScanEngine()
            : null;
        scope.enableAmsi = scope.runtime.EngineSelection.EnableAmsi;
        LanteLin.Engines.Abstractions.IVerdictScanEngine amsiEngine = null;
        if (scope.enableAmsi)
        {
            _amsiScanner = new LanteLin.Engines.Amsi.WindowsAmsiScanner("LanteLin");
            // 1048576 is 1 MiB (1024 × 1024), passed to the AMSI engine as a byte count.
            amsiEngine = new LanteLin.Engines.Amsi.AmsiVerdictScanEngine(_amsiScanner, 1048576L);
        }

        // The fake engine is allowed only when the variable is exactly "1", or "true" in any case.
        // Any other value, including unset, keeps it out.
        bool allowFakeEngine = string.Equals(
                                   System.Environment.GetEnvironmentVariable("LANTELIN_ENABLE_FAKE_ENGINE"),
                                   "1", StringComparison.Ordinal)
                               || string.Equals(
                                   System.Environment.GetEnvironmentVariable("LANTELIN_ENABLE_FAKE_ENGINE"),
                                   "true", StringComparison.OrdinalIgnoreCase);
        var engineRegistry = LanteLin.Core.Scanning.ScanEngineSelector.Build(
            scope.runtime.EngineSelection,
            fakeEngine, clamAvEngine, yaraEngine, nativeYaraEngine, heuristicEngine, amsiEngine, allowFakeEngine);
        // Startup continues even with no engine. Scans then run without any real detection, and
        // the warning is the only signal.
        if (engineRegistry.Engines.Count == 0)
        {
            Console.WriteLine(
                "  WARNING: No real detection engine available — the dev-only Fake engine is disabled in production. Configure a real engine (e.g. ClamAV) so scans can detect threats.");
            _log.Warn(
                "No real detection engine available (Fake engine is dev-only and disabled in production). Configure ClamAV/YARA.");
        }

        // The null-forgiving operator holds because _amsiScanner is assigned whenever enableAmsi
        // is true.
        string amsiState = scope.enableAmsi
            ? $"ENABLED (consumer; {_amsiScanner!.Health.State})"
            : "disabled";
        Console.WriteLine(
            $"  active scan engine(s): {string.Join(", ", engineRegistry.Engines.Select(static e => e.DisplayName))} " +
            $"(clamav {(scope.enableClamAv ? "ENABLED" : "disabled")}, yara {(scope.enableYara ? "ENABLED" : "disabled")}, " +
            $"yara-native {(enableNativeYara ? "ENABLED" : "disabled")}, " +
            $"heuristics {(scope.enableHeuristics ? "ENABLED (advisory)" : "disabled")}, " +
            $"amsi {amsiState}; default Fake)");

        var threatHandler = new LanteLin.Core.Quarantine.QuarantineThreatHandler(quarantineService);
        var targetProvider = new LanteLin.Core.Scanning.FileSystemScanTargetProvider(
            scope.runtime.ScanOptions, exclusionService);
        Console.WriteLine(
            $"  scan limits: maxDepth={scope.runtime.ScanOptions.MaxDepth}, maxFiles={scope.runtime.ScanOptions.MaxFiles}, " +
            $"skipLargeFiles={scope.runtime.ScanOptions.SkipLargeFiles} (>{scope.runtime.ScanOptions.MaxFileSizeBytes / 1048576L} MiB)");
        var orchestratorOptions = new LanteLin.Core.Scanning.ScanOrchestratorOptions(
            TimeSpan.Zero, TimeSpan.FromMinutes(30));
        // Scan history lives beside the quarantine folder, under its parent. The null fallback
        // only matters when the quarantine root has no parent.
        string historyParent = Path.GetDirectoryName(quarantineRoot) ?? quarantineRoot;
        var scanHistory = new LanteLin.Core.Scanning.JsonScanHistoryStore(
            Path.Combine(historyParent, "ScanHistory", "history.json"), 500);
        _orchestrator = new LanteLin.Core.Scanning.ScanOrchestrator(
            targetProvider, engineRegistry, null, null, null, orchestratorOptions, threatHandler, null,
            exclusionService, scanHistory);

        // A scheduler start failure leaves the field null and startup continues, so the pipe still
        // comes up.
        if (scope.runtime.Scheduled.Enabled)
        {
            try
            {
                _scheduledScanService = new LanteLin.Core.Scanning.Scheduling.ScheduledScanService(
                    _orchestrator, scope.runtime.Scheduled, _log);
                _scheduledScanService.Start();
                Console.WriteLine(
                    $"  scheduled scan: ENABLED ({scope.runtime.Scheduled.Frequency} at {scope.runtime.Scheduled.Hour:D2}:{scope.runtime.Scheduled.Minute:D2}, {scope.runtime.Scheduled.ScanType})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  scheduled scan: failed to start — {ex.Message} (continuing without it)");
                _log.Error(
                    "Scheduled scan scheduler failed to start; continuing without it (pipe still comes up).", ex);
                _scheduledScanService = null;
            }
        }
        else
        {
            Console.WriteLine("  scheduled scan: disabled (ScheduledScanEnabled=false in settings)");
            _log.Info("[ScheduledScan] Disabled in settings.");
        }

        string licenseDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "LanteLin", "License");
        scope.installationId = new LanteLin.Core.Licensing.MachineBoundInstallationIdProvider(
            new LanteLin.Service.Licensing.WindowsMachineAttributeSource(),
            new LanteLin.Core.Licensing.FileInstallationSaltStore(Path.Combine(licenseDir, "install.salt")));
        var certificateStore = new LanteLin.Core.Licensing.FileCertificateStore(
            Path.Combine(licenseDir, "activation.vglic"));
        var certificateVerifier = new LanteLin.Core.Licensing.V2.Ed25519CertificateVerifierV2(
            new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["vg-lic-2026-1"] = Convert.FromBase64String("6eG2Zq/J2mmSB0A4JN8qI83yrWDgEugeZy/dLhoj53w=")
            },
            LanteLin.Licensing.Contracts.ProductFamily.Quintessential);
        LanteLin.Core.Licensing.ILicenseProvider licenseProvider =
            new LanteLin.Core.Licensing.SignedCertificateLicenseProvider(
                certificateStore, certificateVerifier, scope.installationId);
        var featureGate = new LanteLin.Core.Licensing.FeatureGate(
            licenseProvider, new LanteLin.Core.Licensing.EditionCatalog());
        Console.WriteLine(
            $"  edition: {featureGate.CurrentEdition} ({featureGate.Status}); features enabled: {featureGate.EnabledFeatures.Count}" +
            " [signed-certificate provider]");

        // License requests time out after 20 seconds.
        _licenseHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        string productMarker = null;
        // Any failure reading the registry value leaves the marker null, which is then treated as
        // no installed product.
        try
        {
            productMarker = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\LanteLin")?
                .GetValue("Product") as string;
        }
        catch
        {
        }

        // A marker must start with a lowercase letter followed by up to 31 lowercase letters,
        // digits or hyphens, so 1 to 32 characters in all. A malformed value is treated as absent,
        // which affects the trial state file name and the update product chosen below.
        if (productMarker != null && !Regex.IsMatch(productMarker, @"^[a-z][a-z0-9-]{0,31}$"))
        {
            Console.WriteLine("  installed-product marker is malformed - ignored.");
            productMarker = null;
        }

        var onlineActivator = LanteLin.Core.Licensing.ActivationEndpoint.CreateOnlineActivator(
            _licenseHttpClient, productMarker);
        Assembly serviceAssembly = typeof(ServiceWorker).Assembly;
        // The version comes from the informational version attribute, then the assembly version,
        // then "0.0.0". It is never null.
        scope.productVersion =
            (Attribute.GetCustomAttribute(serviceAssembly, typeof(AssemblyInformationalVersionAttribute))
                as AssemblyInformationalVersionAttribute)?.InformationalVersion
            ?? serviceAssembly.GetName().Version?.ToString() ?? "0.0.0";
        var activationService = new LanteLin.Core.Licensing.LicenseActivationService(
            licenseProvider, scope.installationId, certificateStore, certificateVerifier, scope.productVersion,
            productMarker, onlineActivator);
        Console.WriteLine(
            "  license activation (D.2): ready (offline verify + import; online " +
            (onlineActivator == null ? "not configured" : "configured") +
            "; installation-bound; no private key on desktop)");
        // The trial state file is named after the product marker. With no marker it becomes
        // "none.state", so each product keeps separate trial state.
        var trialAuthority = new LanteLin.Core.Trial.LocalTrialAuthority(
            new LanteLin.Core.Trial.FileTrialStateStore(Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "LanteLin", "Trial", (productMarker ?? "none") + ".state")),
            productMarker, scope.GetProductVersion, null, LogTrialEvent);
        var trialActivationHandler = new LanteLin.Core.Trial.TrialAwareActivationHandler(
            activationService, trialAuthority);
        Console.WriteLine(
            "  trial: product marker = " + (productMarker ?? "(none)") +
            (productMarker != null &&
             LanteLin.Core.Trial.LocalTrialAuthority.EligibleProducts.Contains(productMarker)
                ? " (trial-eligible)"
                : " (no trial)"));

        var updateSettings = scope.settingsSnapshot.Settings.Update;
        string stagingDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "LanteLin", "Updates", "staging");
        // With no valid marker, updates are fetched for the "quintessential" product.
        scope.updateProduct = productMarker ?? "quintessential";
        // A blank or whitespace channel falls back to "stable".
        scope.updateChannel = string.IsNullOrWhiteSpace(updateSettings.Channel) ? "stable" : updateSettings.Channel;
        scope.updateAutoCheck = updateSettings.AutoCheck;
        // Any product other than the two named ones maps to the fallback upgrade code.
        scope.installedUpgradeCode = scope.updateProduct switch
        {
            "quintessential" => "{B355B231-C3C0-4775-A828-2A0EDC8166E9}",
            "ultimate" => "{77363615-CCD3-4835-B2F9-73E36220EBE7}",
            _ => "{B7E5A1C4-2D3F-4A6B-9C8D-1E2F3A4B5C6D}"
        };
        // Redirects are not followed automatically, so every fetch stays on the URL it was given
        // and can be checked against AllowedHosts. A redirect to another host is never followed
        // silently.
        var updateFetcher = new LanteLin.Core.Update.GovernedUpdateFetcher(
            new SocketsHttpHandler { AllowAutoRedirect = false },
            LanteLin.Core.Update.UpdateEndpoint.AllowedHosts);
        var manifestVerifier = new LanteLin.Core.Update.Ed25519UpdateManifestVerifierV1(
            LanteLin.Core.Update.UpdateTrustAnchor.Anchors(),
            LanteLin.Core.Update.UpdateEndpoint.AllowedHosts);
        var updateStaging = new LanteLin.Core.Update.UpdateStagingService(stagingDir, updateFetcher);
        var updateInstaller = new LanteLin.Core.Update.ControlledUpdateInstaller(
            updateStaging, new LanteLin.Service.Update.WindowsAuthenticodeVerifier(),
            new LanteLin.Core.Update.MsiexecInvoker());
        scope.userActivityMonitor = new LanteLin.Core.Update.UserActivityMonitor(TimeSpan.FromSeconds(90));
        // The reference is cleared before the orchestrator exists because the idle probe and timer
        // callbacks built from scope may read it. Until it is assigned they must see null rather
        // than a stale value.
        scope.updateOrchestratorRef = null;
        var idleProbe = new LanteLin.Core.Update.GovernedIdleProbe(
            TimeSpan.FromMinutes(5),
            scope.SampleProcessIdleTime,
            IsScanActive,
            IsClamdUpdating,
            scope.IsUpdateInProgress);
        scope.updateOrchestrator = new LanteLin.Core.Update.UpdateOrchestrator(
            LanteLin.Core.Update.UpdateEndpoint.ManifestUrl(scope.updateProduct, scope.updateChannel),
            scope.CreateUpdateClientContext,
            GetUpdatePolicy,
            idleProbe.IsIdle,
            updateFetcher, manifestVerifier, updateStaging, updateInstaller);
        // The reference is published only after construction finishes, so callbacks never observe
        // a partly built orchestrator.
        scope.updateOrchestratorRef = scope.updateOrchestrator;
        // The first update check fires 60 seconds after startup and then every 24 hours. The delay
        // keeps the check off the startup path.
        _updateCheckTimer = new Timer(
            scope.OnUpdateCheckTimer,
            null,
            TimeSpan.FromSeconds(60),
            TimeSpan.FromHours(24));
        scope.updatePersist = scope.PersistUpdateSettingsAsync;
        var updateHandler = new LanteLin.Core.Update.UpdateIpcHandler(
            scope.updateOrchestrator,
            scope.GetProductVersion,
            scope.GetUpdateChannel,
            scope.GetUpdateAutoCheck,
            scope.ApplyUpdateSettings,
            scope.RegisterUserActivity);
        Console.WriteLine(
            "  self-update: ONE authority (Core.Update L1–L5); governed updates.lantelin.com; production anchor empty (fail-closed until ceremony); channel=" +
            scope.updateChannel);

        scope.scanHandler = new LanteLin.Core.Scanning.ScanCommandHandler(_orchestrator);
        scope.quarantineHandler = new LanteLin.Core.Quarantine.QuarantineCommandHandler(quarantineService);
        var licenseHandler = new LanteLin.Core.Licensing.LicenseCommandHandler(featureGate, licenseProvider);

        LanteLin.Core.Realtime.RealtimeStatusProvider realtimeStatus;
        // Real-time protection starts in dev console mode too. The mode is only warned about.
        if (scope.runtime.Realtime.RealtimeEnabled)
        {
            if (scope.mode == LanteLin.Core.Hosting.HostMode.DevConsole)
            {
                Console.WriteLine(
                    "  real-time protection: starting in DEV CONSOLE mode (not the installed Windows Service)");
                _log.Warn("Real-time protection starting in dev console mode (not the installed service).");
            }

            try
            {
                // Real-time scanning gets its own quarantine service so it can apply its own
                // quarantine options, such as its own auto-quarantine switch. It shares the store,
                // file mover and metadata with on-demand scanning, so both write to one
                // quarantine.
                var realtimeQuarantine = new LanteLin.Core.Quarantine.QuarantineService(
                    quarantineStore, fileMover, metadataStore,
                    scope.runtime.Realtime.ToQuarantineOptions(quarantineRoot));
                _realtimeQuarantineService = realtimeQuarantine;
                var realtimeThreatHandler = new LanteLin.Core.Quarantine.QuarantineThreatHandler(realtimeQuarantine);
                // This orchestrator is separate from the on-demand one and is given no history
                // store, so real-time hits never appear in the scan history list.
                _realtimeOrchestrator = new LanteLin.Core.Scanning.ScanOrchestrator(
                    targetProvider, engineRegistry, null, null, null, orchestratorOptions, realtimeThreatHandler,
                    null, exclusionService, null);
                _realtimeMonitor = new LanteLin.Core.Realtime.RealtimeMonitorService(scope.runtime.Realtime);
                _realtimeConsumer = new LanteLin.Core.Realtime.RealtimeScanConsumer(
                    _realtimeMonitor.Queue,
                    scope.runtime.Realtime,
                    _realtimeMonitor.Metrics,
                    _realtimeOrchestrator.ScanItemAsync);
                // The monitor starts before the consumer so the queue the consumer drains is
                // already being filled once the consumer begins.
                _realtimeMonitor.Start();
                _realtimeConsumer.Start();
                Console.WriteLine(
                    $"  real-time protection: STARTED (watching {scope.runtime.Realtime.WatchedFolders.Count} folder(s); " +
                    $"real-time auto-quarantine: {(scope.runtime.Realtime.RealtimeAutoQuarantineEnabled ? "ON" : "off")})");
                _log.Info(
                    $"Real-time protection started ({scope.runtime.Realtime.WatchedFolders.Count} folder(s), " +
                    $"auto-quarantine {(scope.runtime.Realtime.RealtimeAutoQuarantineEnabled ? "on" : "off")}).");
                realtimeStatus = new LanteLin.Core.Realtime.RealtimeStatusProvider(
                    scope.runtime.Realtime, _realtimeMonitor, null, scope.GetRealtimeDetail);
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"  real-time protection: failed to start — {ex.Message} (continuing without real-time)");
                _log.Error(
                    "Real-time protection failed to start; continuing without it (pipe still comes up).", ex);
                // Teardown runs in reverse order of creation: consumer, monitor, then
                // orchestrator. Exceptions from disposing the consumer are ignored so the
                // remaining cleanup still runs.
                try
                {
                    _realtimeConsumer?.Dispose();
                }
                catch
                {
                }

                _realtimeMonitor?.Dispose();
                if (_realtimeOrchestrator != null)
                {
                    await _realtimeOrchestrator.DisposeAsync();
                }

                // The fields are cleared so later health checks and shutdown treat real-time
                // protection as not running instead of touching disposed objects.
                _realtimeConsumer = null;
                _realtimeMonitor = null;
                _realtimeOrchestrator = null;
                // The status provider is built without a monitor, so the app still gets a status
                // that reports real-time as configured but not running.
                realtimeStatus = new LanteLin.Core.Realtime.RealtimeStatusProvider(
                    scope.runtime.Realtime, null, null, scope.GetRealtimeDetail);
            }
        }
        else
        {
            realtimeStatus = new LanteLin.Core.Realtime.RealtimeStatusProvider(
                scope.runtime.Realtime, null, null, scope.GetRealtimeDetail);
            Console.WriteLine("  real-time protection: not running (RealtimeEnabled=false in settings)");
            _log.Info("Real-time protection: disabled in settings.");
        }

        var realtimeStatusHandler = new LanteLin.Core.Realtime.RealtimeStatusCommandHandler(realtimeStatus);
        scope.settingsCommandHandler = new LanteLin.Core.Settings.SettingsCommandHandler(
            scope.settingsStore,
            scope.settingsSnapshot.Settings,
            OnSettingsChangedAsync);
        var serviceControlHandler = new LanteLin.Core.Hosting.ServiceControlCommandHandler(
            new WindowsServiceController());

        string nvdApiKey = System.Environment.GetEnvironmentVariable("LANTELIN_NVD_API_KEY");
        // Without an NVD API key, requests are spaced 6 seconds apart. With a key the spacing
        // drops to 1 second.
        TimeSpan nvdRequestDelay = string.IsNullOrWhiteSpace(nvdApiKey)
            ? TimeSpan.FromSeconds(6)
            : TimeSpan.FromSeconds(1);
        _vulnHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        string nvdCacheDir = Path.Combine(Path.GetDirectoryName(quarantineRoot) ?? quarantineRoot, "VulnData", "nvd");
        var nvdProvider = new LanteLin.Core.VulnAssessment.Intelligence.NvdVulnerabilityProvider(
            new LanteLin.Core.VulnAssessment.Intelligence.NvdHttpClient(_vulnHttpClient, nvdApiKey),
            new LanteLin.Core.VulnAssessment.Intelligence.NvdCacheStore(nvdCacheDir),
            new LanteLin.Core.VulnAssessment.Intelligence.ProductMappingCatalog(),
            nvdRequestDelay);
        string kevCacheDir = Path.Combine(Path.GetDirectoryName(quarantineRoot) ?? quarantineRoot, "VulnData", "kev");
        var kevEnricher = new LanteLin.Core.VulnAssessment.Intelligence.KevEnricher(
            new LanteLin.Core.VulnAssessment.Intelligence.KevHttpClient(_vulnHttpClient),
            new LanteLin.Core.VulnAssessment.Intelligence.KevCacheStore(kevCacheDir));
        var osqueryInventory = new LanteLin.Core.VulnAssessment.Inventory.Osquery.OsqueryInventoryProvider(
            new LanteLin.Core.VulnAssessment.Inventory.Osquery.OsqueryProcessRunner());
        string osvCacheDir = Path.Combine(Path.GetDirectoryName(quarantineRoot) ?? quarantineRoot, "VulnData", "osv");
        var osvProvider = new LanteLin.Core.VulnAssessment.Intelligence.OsvVulnerabilityProvider(
            new LanteLin.Core.VulnAssessment.Intelligence.OsvHttpClient(_vulnHttpClient),
            new LanteLin.Core.VulnAssessment.Intelligence.OsvCacheStore(osvCacheDir));
        LanteLin.Core.VulnAssessment.IInventoryProvider[] inventoryProviders =
        {
            new LanteLin.Service.VulnAssessment.NativeWindowsInventoryProvider(),
            osqueryInventory
        };
        var vulnService = new LanteLin.Core.VulnAssessment.VulnerabilityAssessmentService(
            new LanteLin.Core.VulnAssessment.VulnAssessmentProviders(
                inventoryProviders,
                new LanteLin.Core.VulnAssessment.ISecurityConfigProvider[]
                {
                    new LanteLin.Service.VulnAssessment.WindowsSecurityConfigProvider()
                },
                new LanteLin.Core.VulnAssessment.IFindingGenerator[]
                {
                    new LanteLin.Core.VulnAssessment.SecurityConfigFindingGenerator(),
                    new LanteLin.Core.VulnAssessment.BrowserSecurityFindingGenerator()
                },
                new LanteLin.Core.VulnAssessment.IVulnerabilityIntelligenceProvider[] { nvdProvider, osvProvider },
                new LanteLin.Core.VulnAssessment.IFindingEnricher[] { kevEnricher }),
            new LanteLin.Core.VulnAssessment.RiskEngine(), _log);
        var vulnHandler = new LanteLin.Core.VulnAssessment.VulnerabilityAssessmentCommandHandler(vulnService);
        Console.WriteLine(
            "  vulnerability assessment: ready (native + osquery inventory + config/browser + NVD CVE + OSV packages + CISA KEV [default on, API key " +
            (string.IsNullOrWhiteSpace(nvdApiKey) ? "absent" : "present") + "]; on-demand)");

        string startupBaselinePath = Path.Combine(
            Path.GetDirectoryName(quarantineRoot) ?? quarantineRoot, "Startup", "baseline.json");
        var autostartEnumerator = new LanteLin.Core.Startup.CompositeAutostartEnumerator(
            new LanteLin.Core.Startup.IAutostartEnumerator[]
            {
                new LanteLin.Service.Startup.WindowsAutostartEnumerator(),
                new LanteLin.Core.Startup.SchtasksScheduledTaskEnumerator(
                    new LanteLin.Service.Startup.ScheduledTaskCommandRunner())
            });
        string startupAuditPath = Path.Combine(
            Path.GetDirectoryName(startupBaselinePath) ?? startupBaselinePath, "baseline-audit.log");
        scope.startupBaselineStore = new LanteLin.Core.Startup.StartupBaselineStore(startupBaselinePath);
        scope.startupService = new LanteLin.Core.Startup.StartupProtectionService(
            autostartEnumerator,
            scope.startupBaselineStore,
            _log, null,
            new LanteLin.Core.Startup.StartupBaselineAuditStore(startupAuditPath));
        // Live startup monitoring is started only when enabled in settings. On-demand checks work
        // either way.
        if (scope.runtime.StartupMonitoringEnabled)
        {
            _startupMonitor = new LanteLin.Core.Startup.StartupMonitor(
                new LanteLin.Service.Startup.WindowsStartupChangeWatcher(),
                scope.RunStartupPassAsync,
                null, null, _log);
            _startupMonitor.Start();
            Console.WriteLine(
                "  startup/autorun protection: ready (Run/RunOnce + Startup folders + services + scheduled tasks; read-only; live monitoring " +
                (_startupMonitor.IsActive ? "ON" : "requested but inactive") + ")");
        }
        else
        {
            Console.WriteLine(
                "  startup/autorun protection: ready (Run/RunOnce + Startup folders + services + scheduled tasks; read-only, on-demand)");
        }

        var startupReputation = new LanteLin.Core.Startup.StartupReputationService(
            autostartEnumerator,
            new LanteLin.Service.Startup.WindowsStartupReputationProvider(),
            _log);
        var startupHandler = new LanteLin.Core.Startup.StartupProtectionCommandHandler(
            scope.startupService,
            IsStartupMonitorActive,
            startupReputation);

        // Most product data folders sit under the parent of the quarantine root, so the
        // dev-fallback choice made for quarantine carries over to them as well.
        string productDataRoot = Path.GetDirectoryName(quarantineRoot) ?? quarantineRoot;
        string tamperBaselinePath = Path.Combine(productDataRoot, "Tamper", "baseline.json");
        var tamperAssets = LanteLin.Core.Tamper.TamperAssetCatalog.Build(
            AppContext.BaseDirectory,
            "LanteLin.Service.exe",
            "LanteLin.App.exe",
            settingsPath,
            Path.Combine(quarantineRoot, "meta"), startupBaselinePath,
            Path.Combine(productDataRoot, "VulnData"));
        var tamperService = new LanteLin.Core.Tamper.TamperProtectionService(
            new LanteLin.Core.Tamper.StaticTamperAssetProvider(tamperAssets),
            new LanteLin.Core.Tamper.FileTamperFingerprinter(),
            new LanteLin.Core.Tamper.TamperBaselineStore(tamperBaselinePath),
            new LanteLin.Service.Tamper.WindowsAclInspector(),
            new[] { settingsPath, quarantineRoot }, _log);
        var tamperHandler = new LanteLin.Core.Tamper.TamperProtectionCommandHandler(tamperService);
        Console.WriteLine(
            $"  tamper protection: ready ({tamperAssets.Count} curated assets; read-only posture + baseline drift; on-demand)");
        string hardeningAuditPath = Path.Combine(productDataRoot, "Tamper", "hardening-audit.log");
        var tamperHardening = new LanteLin.Core.Tamper.TamperHardeningService(
            new LanteLin.Service.Tamper.WindowsAclHardener(),
            new[] { settingsPath, quarantineRoot },
            new LanteLin.Core.Tamper.TamperHardeningAuditStore(hardeningAuditPath),
            _log);
        var tamperHardeningHandler = new LanteLin.Core.Tamper.TamperHardeningCommandHandler(tamperHardening);
        Console.WriteLine(
            "  tamper self-defense hardening: ready (opt-in, reversible, audited; elevation-aware; not auto-applied)");

        var wifiScanner = new LanteLin.Service.Wifi.WindowsWifiScanner();
        var wifiActiveScanner = new LanteLin.Service.Wifi.WindowsWifiActiveScanner(wifiScanner);
        // The Wi-Fi monitor exists only when monitoring is enabled, so _wifiMonitor may be null
        // below.
        if (scope.runtime.WifiMonitoringEnabled)
        {
            _wifiMonitor = new LanteLin.Core.Wifi.WifiMonitor(
                wifiActiveScanner, TimeSpan.FromSeconds(scope.runtime.WifiMonitoringIntervalSeconds),
                null, _log);
            _wifiMonitor.Start();
        }

        var wifiService = new LanteLin.Core.Wifi.WifiScanService(
            wifiScanner,
            wifiActiveScanner,
            GetWifiMonitoringState,
            GetRecentWifiChanges, null, _log);
        var wifiHandler = new LanteLin.Core.Wifi.WifiCommandHandler(wifiService);
        Console.WriteLine(
            "  wi-fi scanner: ready (read-only security audit; active rescan; live monitoring " +
            (scope.runtime.WifiMonitoringEnabled
                ? _wifiMonitor?.IsActive ?? false ? "ON" : "requested but inactive"
                : "off") + ")");

        LanteLin.Core.WebProtection.IRdapClient rdapClient = null;
        // RDAP lookups make network calls, so the client and its HttpClient are created only when
        // RDAP is enabled.
        if (scope.runtime.RdapEnabled)
        {
            _rdapHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string rdapCacheDir = Path.Combine(productDataRoot, "WebData", "rdap");
            rdapClient = new LanteLin.Core.WebProtection.RdapClient(
                _rdapHttpClient, rdapCacheDir, null, null, null, _log);
        }

        var urlProviders = LanteLin.Core.WebProtection.UrlProviderFactory.Build(
            scope.runtime.RdapEnabled, rdapClient);
        string webDataDir = Path.Combine(productDataRoot, "WebData");
        var urlAllowlist = new LanteLin.Core.WebProtection.JsonUrlAllowlist(
            Path.Combine(webDataDir, "allowlist.json"));
        var webAudit = new LanteLin.Core.WebProtection.WebProtectionAuditStore(
            Path.Combine(webDataDir, "blocking-audit.log"));
        var extensionHealth = new LanteLin.Core.WebProtection.ExtensionHealthTracker();
        var urlAssessment = new LanteLin.Core.WebProtection.UrlAssessmentService(
            urlProviders, _log, urlAllowlist, webAudit);
        var urlCheckHandler = new LanteLin.Core.WebProtection.UrlCheckCommandHandler(urlAssessment);
        scope.webProtectionMgmtHandler = new LanteLin.Core.WebProtection.WebProtectionCommandHandler(
            urlAllowlist, webAudit, extensionHealth);
        scope.dataProtectionHandler = new LanteLin.Core.DataProtection.DataProtectionCommandHandler(
            new LanteLin.Core.DataProtection.FileShredder(),
            new LanteLin.Core.DataProtection.SensitiveFileScanner(),
            new LanteLin.Core.DataProtection.PiiScanner(),
            new LanteLin.Core.DataProtection.ShredAuditStore(
                Path.Combine(productDataRoot, "DataProtection", "shred-audit.log")));
        Console.WriteLine(
            "  data protection: ready (secure file shredder [guard-railed, best-effort] + sensitive-file + PII discovery; user-initiated, counts-only)");
        Console.WriteLine(
            "  anti-phishing (URL risk analysis): ready (heuristic + offline reputation lists; RDAP domain-age " +
            (scope.runtime.RdapEnabled ? "ENABLED [opt-in, network]" : "disabled [offline]") +
            "; on-demand)");

        string firewallDir = Path.Combine(productDataRoot, "Firewall");
        var firewallAudit = new LanteLin.Core.Firewall.FirewallAuditStore(
            Path.Combine(firewallDir, "audit.log"));
        var firewallRecorder = new LanteLin.Core.Firewall.FirewallAuditRecorder(
            new LanteLin.Core.Firewall.FirewallPostureStore(
                Path.Combine(firewallDir, "posture-snapshot.json")),
            firewallAudit, _log);
        scope.firewallService = new LanteLin.Core.Firewall.FirewallService(
            new LanteLin.Service.Firewall.WindowsFirewallStatusProvider(),
            new LanteLin.Service.Firewall.WindowsFirewallServiceStateProvider(),
            _log, null, firewallRecorder);
        // Firewall warm-up runs on a background thread so startup does not wait on it. A
        // background thread does not keep the process alive at shutdown.
        new Thread(scope.WarmUpFirewall) { IsBackground = true, Name = "vg-firewall-warmup" }.Start();
        var firewallRemediation = new LanteLin.Core.Firewall.FirewallRemediationService(
            scope.firewallService,
            new LanteLin.Service.Firewall.WindowsFirewallRemediator(),
            firewallAudit, _log);
        scope.firewallHandler = new LanteLin.Core.Firewall.FirewallCommandHandler(
            scope.firewallService, firewallRecorder, firewallRemediation);
        var firewallRuleHandler = new LanteLin.Core.Firewall.FirewallRuleCommandHandler(
            new LanteLin.Core.Firewall.FirewallRuleQueryService(
                new LanteLin.Service.Firewall.WindowsFirewallRuleProvider(),
                _log));
        Console.WriteLine(
            "  firewall protection: ready (read-only status + health + rule browser + audit history; operator remediation; on-demand)");

        var installedSoftware = new LanteLin.Service.PatchMonitoring.VulnInventoryInstalledSoftwareProvider(
            inventoryProviders);
        var versionProviders = new LanteLin.Core.PatchMonitoring.IRecommendedVersionProvider[]
        {
            new LanteLin.Core.PatchMonitoring.WingetVersionProvider(
                new LanteLin.Service.PatchMonitoring.WingetProcessRunner()),
            new LanteLin.Core.PatchMonitoring.CuratedVersionBaselineProvider()
        };
        var patchCveProvider = new LanteLin.Core.VulnAssessment.VulnAssessmentPatchCveProvider(vulnService);
        var patchService = new LanteLin.Core.PatchMonitoring.PatchMonitoringService(
            installedSoftware, versionProviders, null, _log, null, patchCveProvider);
        scope.patchHandler = new LanteLin.Core.PatchMonitoring.PatchCommandHandler(patchService);
        Console.WriteLine(
            "  patch monitoring: ready (winget vendor versions [self-degrading] + curated baseline as of " +
            $"{LanteLin.Core.PatchMonitoring.CuratedVersionBaselineProvider.BaselineAsOf:yyyy-MM-dd}" +
            "; lookup-only, on-demand)");

        string watchdogAuditPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "LanteLin", "Watchdog", "audit.log");
        scope.watchdogHistoryHandler = new LanteLin.Core.Watchdog.WatchdogHistoryCommandHandler(
            new LanteLin.Core.Watchdog.WatchdogAuditStore(watchdogAuditPath));
        Console.WriteLine("  watchdog history: ready (read-only recovery log at " + watchdogAuditPath + ")");

        scope.sysInfoProvider = new LanteLin.Service.SystemSecurity.WindowsSystemInfoProvider();
        var startupProgramsProvider = new LanteLin.Service.SystemSecurity.WindowsStartupProgramsProvider();
        var serviceAuditProvider = new LanteLin.Service.SystemSecurity.WindowsServiceAuditProvider();
        scope.systemSecurityHandler = new LanteLin.Core.SystemSecurity.SystemSecurityCommandHandler(
            scope.sysInfoProvider,
            scope.BuildPostureInputs,
            startupProgramsProvider,
            serviceAuditProvider);
        Console.WriteLine(
            "  system security: ready (read-only system info + security posture + startup list + services audit)");

        var backupService = new LanteLin.Core.Backup.BackupService();
        Console.WriteLine("  backup & recovery: ready (zip backup + restore + readiness; file-copy only)");

        scope.deviceHealthHandler = new LanteLin.Core.DeviceHealth.DeviceHealthCommandHandler(
            new LanteLin.Service.DeviceHealth.WindowsDeviceHealthProvider());
        Console.WriteLine("  device health: ready (read-only disk + battery + performance + unified score)");

        string usbDir = Path.Combine(productDataRoot, "Usb");
        var usbPolicyStore = new LanteLin.Core.Usb.UsbPolicyStore(Path.Combine(usbDir, "policy.json"));
        var usbAudit = new LanteLin.Core.Usb.UsbAuditStore(Path.Combine(usbDir, "usb-audit.log"));
        scope.usbHandler = new LanteLin.Core.Usb.UsbCommandHandler(
            new LanteLin.Service.Usb.WindowsUsbInventoryProvider(), usbPolicyStore, usbAudit);
        _usbMonitor = new LanteLin.Service.Usb.UsbMonitor(
            usbAudit, usbPolicyStore.Get, scope.OnUsbInsertedAsync, null);
        // Failure to start the USB monitor is ignored. IsActive then reports inactive in the line
        // below, and the rest of startup continues.
        try
        {
            _usbMonitor.Start();
        }
        catch
        {
        }

        Console.WriteLine(
            "  usb protection: ready (inventory + policy + audit + insert monitor " +
            (_usbMonitor.IsActive ? "ON" : "inactive") + "; block/read-only enforcement deferred)");

        var appInventoryProvider = new LanteLin.Service.AppInventory.WindowsApplicationInventoryProvider(
            new LanteLin.Service.VulnAssessment.NativeWindowsInventoryProvider());
        scope.baselineHandler = new LanteLin.Core.Baseline.SecurityBaselineCommandHandler(
            scope.sysInfoProvider,
            new LanteLin.Service.Baseline.WindowsBaselineCheckProvider());
        scope.privacyProvider = new LanteLin.Service.Privacy.WindowsBrowserPrivacyProvider();
        var detectionSource = new LanteLin.Core.ScanIntelligence.QuarantineDetectionSource(
            scope.quarantineHandler);
        // These handlers start as null because the report snapshot provider below takes getter
        // delegates for them, not the values. The getters are read when a report is built, so the
        // handlers assigned further down are the ones they return.
        scope.timelineHandler = null;
        scope.remediationHandler = null;
        scope.exploitHandler = null;
        scope.bootTimeHandler = null;
        scope.kernelEvidenceHandler = null;
        // This local starts as null and is filled once the kernel lifecycle has been evaluated.
        // The IPC host receives whatever value it holds at that point.
        LanteLin.Service.Drivers.DriverStatusCommandHandler driverStatusHandler = null;
        scope.detectionHandler = null;
        scope.networkEvidenceHandler = null;
        scope.networkIdsHandler = null;
        scope.networkPreventionHandler = null;
        LanteLin.Core.CloudIntelligence.CloudProtectionService cloudProtectionHandler = null;
        scope.cloudReputationFindingsHandler = null;
        LanteLin.Core.CloudIntelligence.DarkWeb.IDarkWebCommandHandler darkWebHandler = null;
        scope.darkWebFindingsHandler = null;
        scope.parentalHandler = null;
        scope.parentalFindingsHandler = null;

        string reportsDir = Path.Combine(productDataRoot, "Reports");
        var reportSchedule = new LanteLin.Core.Reports.ReportScheduleStore(
            Path.Combine(reportsDir, "schedule.json"));
        var reportHistory = new LanteLin.Core.Reports.ReportHistoryStore(
            Path.Combine(reportsDir, "report-history.log"));
        var reportSnapshots = new LanteLin.Service.Reports.ReportSnapshotProvider(
            scope.systemSecurityHandler, scope.deviceHealthHandler, scope.quarantineHandler, licenseHandler,
            scope.usbHandler, appInventoryProvider, scope.baselineHandler, scope.privacyProvider, detectionSource,
            scope.GetTimelineHandler, scope.GetRemediationHandler, scope.GetExploitHandler,
            scope.GetBootTimeHandler, scope.GetKernelEvidenceHandler, scope.GetDetectionHandler,
            scope.GetNetworkEvidenceHandler, scope.GetNetworkIdsHandler, scope.GetNetworkPreventionHandler,
            scope.GetCloudReputationFindingsHandler, scope.GetDarkWebFindingsHandler,
            scope.GetParentalFindingsHandler);
        var reportHandler = new LanteLin.Core.Reports.ReportCommandHandler(
            reportSnapshots, reportSchedule, reportHistory);
        Console.WriteLine(
            "  reports & compliance: ready (executive/security/compliance/inventory/baseline/privacy/scan-intelligence/timeline/remediation → text/csv/json/html; export dir " +
            reportsDir + ")");

        // Definition updates are offered only when a clamd supervisor exists, which happens only
        // when ClamAV is enabled. Otherwise the delegate is null.
        scope.clamAvStatusHandler = new LanteLin.Core.Scanning.ClamAvStatusCommandHandler(
            new LanteLin.Service.Scanning.ClamAvStatusProvider(
                clamAvEngine, scope.enableClamAv, clamdEndpoint, GetClamdSupervisor),
            _clamdSupervisor != null
                ? (Func<CancellationToken, Task<bool>>)_clamdSupervisor.UpdateDefinitionsAsync
                : null);
        Console.WriteLine(
            $"  clamav status: ready (engine {(scope.enableClamAv ? "ENABLED" : "disabled")}, endpoint {clamdEndpoint})");

        var securityUtilityHandler = new LanteLin.Core.Utilities.SecurityUtilityCommandHandler(
            new LanteLin.Core.Utilities.StreamingFileHasher(),
            new LanteLin.Service.Utilities.WindowsFileSignatureInspector(),
            new LanteLin.Service.Utilities.WindowsCertificateInspector(),
            2147483648L);
        Console.WriteLine(
            "  security utilities: ready (file hash + signature verify + certificate inspect; read-only, service-side)");

        string appInventoryDir = Path.Combine(productDataRoot, "AppInventory");
        scope.softwareBaselineStore = new LanteLin.Core.AppInventory.SoftwareBaselineStore(
            Path.Combine(appInventoryDir, "baseline.json"));
        scope.appInventoryHandler = new LanteLin.Core.AppInventory.ApplicationInventoryCommandHandler(
            appInventoryProvider, scope.softwareBaselineStore,
            new LanteLin.Core.AppInventory.SoftwareChangeAuditStore(
                Path.Combine(appInventoryDir, "change-audit.log")));
        Console.WriteLine(
            "  application inventory: ready (reuses VA inventory + risk flags + change tracking; read-only)");
        Console.WriteLine(
            "  security baseline: ready (CIS-style read-only audit; reuses Wave 4 signals + net-new controls; no remediation)");

        var privacyHandler = new LanteLin.Core.Privacy.PrivacyCommandHandler(
            scope.privacyProvider,
            new LanteLin.Service.Privacy.WindowsBrowserCleaner());
        Console.WriteLine(
            "  privacy protection: ready (read-only browser audit + score + confirmed cleanup; no password-DB access)");

        var maintenanceHandler = new LanteLin.Core.Maintenance.MaintenanceCommandHandler(
            new LanteLin.Core.Maintenance.TempCleaner(
                new LanteLin.Service.Maintenance.WindowsTempLocationProvider()),
            new LanteLin.Core.Maintenance.MaintenanceFinder(
                new LanteLin.Core.Utilities.StreamingFileHasher()));
        Console.WriteLine(
            "  maintenance tools: ready (temp cleanup [confirmed] + large-file + duplicate finders; read-only finders)");

        string actionCenterDir = Path.Combine(productDataRoot, "ActionCenter");
        var actionSources = new List<Func<CancellationToken,
            Task<IReadOnlyList<LanteLin.Contracts.ActionItemDto>>>>
        {
            scope.PostureActionsAsync,
            scope.BaselineActionsAsync,
            scope.FirewallActionsAsync,
            scope.UpdateActionsAsync,
            scope.PrivacyActionsAsync,
            scope.DeviceHealthActionsAsync
        };
        var actionState = new LanteLin.Core.ActionCenter.ActionStateStore(
            Path.Combine(actionCenterDir, "state.json"));
        var actionHistory = new LanteLin.Core.ActionCenter.ActionHistoryStore(
            Path.Combine(actionCenterDir, "history.log"));
        scope.actionCenterHandler = new LanteLin.Core.ActionCenter.ActionCenterCommandHandler(
            actionSources,
            new LanteLin.Core.ActionCenter.NotificationRuleStore(Path.Combine(actionCenterDir, "rules.json")),
            actionState, actionHistory);
        Console.WriteLine(
            "  action center: ready (aggregates posture/baseline/firewall/updates/privacy/device-health; rules + dismiss/snooze; in-app, no cloud)");

        var scanIntelligenceHandler = new LanteLin.Core.ScanIntelligence.ScanIntelligenceCommandHandler(
            detectionSource);
        Console.WriteLine(
            "  scan intelligence: ready (top threats/paths + category/engine breakdown + trend; read-only)");

        var timelineSources = new List<Func<CancellationToken,
            Task<IReadOnlyList<LanteLin.Contracts.TimelineEventDto>>>>
        {
            scope.QuarantineTimelineAsync,
            scope.UsbTimelineAsync,
            scope.SoftwareTimelineAsync,
            scope.ActionTimelineAsync,
            scope.ShredTimelineAsync,
            scope.FirewallTimelineAsync,
            scope.BrowserTimelineAsync,
            scope.TamperTimelineAsync
        };
        scope.timelineHandler = new LanteLin.Core.Timeline.TimelineCommandHandler(timelineSources);
        Console.WriteLine(
            "  security timeline: ready (read-model only; merges quarantine/usb/software/action/shred/firewall/browser/tamper)");

        scope.remediationHandler = new LanteLin.Core.Remediation.RemediationCommandHandler(
            actionSources, actionState, actionHistory,
            new LanteLin.Core.Remediation.RemediationStateStore(
                Path.Combine(actionCenterDir, "remediation-state.json")));
        Console.WriteLine(
            "  remediation center: ready (prioritized + completed/ignored tracking; surface+route only, no auto-fix)");

        scope.reportPackStore = new LanteLin.Core.Reports.ReportPackStore(Path.Combine(reportsDir, "packs.json"));
        var reportPackHandler = new LanteLin.Core.Reports.ReportPackCommandHandler(
            reportSnapshots, scope.reportPackStore);
        Console.WriteLine("  report packs: ready (combined multi-section export; reuses report provider)");

        scope.scheduledTaskStore = new LanteLin.Core.Scheduling2.ScheduledTaskStore(
            Path.Combine(productDataRoot, "Scheduler", "tasks.json"));
        var taskExecutor = new LanteLin.Service.Scheduling2.ServiceScheduledTaskExecutor(
            reportHandler, reportPackHandler, reportsDir);
        var scanScheduleMirror = LanteLin.Core.Scheduling2.ScanScheduleMirror.Create(
            scope.GetScheduledScanSettings);
        scope.schedulerHandler = new LanteLin.Core.Scheduling2.UnifiedSchedulerHandler(
            scope.scheduledTaskStore, taskExecutor, scanScheduleMirror);
        _unifiedScheduler = new LanteLin.Core.Scheduling2.UnifiedSchedulerService(
            scope.scheduledTaskStore, taskExecutor);
        // A scheduler start failure is ignored, so the IPC host still comes up without unified
        // scheduling.
        try
        {
            _unifiedScheduler.Start();
        }
        catch
        {
        }

        Console.WriteLine(
            "  scheduler 2.0: ready (unified report/pack tasks + read-only scan schedule; supersedes Wave 8 scheduler)");

        var threatDashboardHandler = new LanteLin.Core.ThreatDashboard.ThreatDashboardCommandHandler(
            detectionSource,
            scope.BlockedDomainsAsync,
            scope.UsbEventsAsync,
            scope.OpenRemediationCountAsync);
        Console.WriteLine(
            "  threat dashboard: ready (internal analytics: threats/paths/trend + blocked domains + usb + open remediations)");

        scope.kernelDriverClient = new LanteLin.Service.Drivers.KernelDriverClient();
        var healthChecks = new List<Func<CancellationToken, Task<LanteLin.Contracts.ComponentHealthDto>>>
        {
            scope.ScanEngineHealthAsync,
            GetIpcHostHealthAsync,
            scope.RealtimeHealthAsync,
            scope.LicenseHealthAsync,
            scope.UpdateHealthAsync,
            GetSchedulerHealthAsync,
            GetReportsHealthAsync,
            scope.KernelDriverHealthAsync
        };
        Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> supportBundleSource =
            scope.CollectSupportBundleAsync;
        var productHealthHandler = new LanteLin.Core.Diagnostics.ProductHealthCommandHandler(
            healthChecks, supportBundleSource,
            scope.productVersion, scope.mode.ToString());
        Console.WriteLine("  diagnostics: ready (read-only product health + redacted support bundle)");

        var configurationHandler = new LanteLin.Service.Configuration.ServiceConfigurationCommandHandler(
            scope.settingsCommandHandler,
            scope.webProtectionMgmtHandler,
            scope.usbHandler, scope.actionCenterHandler,
            scope.scheduledTaskStore, scope.reportPackStore,
            scope.productVersion, null);
        Console.WriteLine(
            "  configuration management: ready (export/import/reset/compare; offline; vault never exported)");

        var operationsHandler = new LanteLin.Service.Operations.ServiceOperationsCommandHandler(
            licenseHandler, scope.systemSecurityHandler, scope.deviceHealthHandler, productHealthHandler,
            scope.remediationHandler, threatDashboardHandler, scope.timelineHandler, scope.schedulerHandler);
        Console.WriteLine("  admin console: ready (read-only operations overview)");

        string mailDir = Path.Combine(productDataRoot, "Mail");
        var emailProtection = new LanteLin.Core.Communication.EmailInspectionService(
            ScanItemAsync,
            urlAssessment,
            new LanteLin.Core.Communication.JsonMailAuditStore(Path.Combine(mailDir, "mail-audit.jsonl")),
            Path.Combine(mailDir, "temp"));
        Console.WriteLine("  email protection: ready (attachment + URL scan + heuristic spam; local, no send)");
        var channelProtection = new LanteLin.Core.Communication.ChannelInspectionService(
            ScanPathAsync,
            urlAssessment,
            new LanteLin.Core.Communication.JsonChannelAuditStore(
                Path.Combine(productDataRoot, "Communication", "channel-audit.jsonl")));
        Console.WriteLine(
            "  IM/social protection: ready (link + received-file safety; supported web platforms)");

        string exploitDir = Path.Combine(productDataRoot, "ExploitProtection");
        var behaviorMonitorSettings = scope.settingsSnapshot.Settings.BehaviorMonitor;
        Action<bool> onBehaviorMonitorChanged = scope.OnBehaviorMonitorChanged;
        var exploitService = new LanteLin.Core.ExploitProtection.ExploitProtectionService(
            new LanteLin.Service.ExploitProtection.WindowsExploitMitigationReader(),
            new LanteLin.Service.ExploitProtection.WindowsExploitMitigationWriter(),
            new LanteLin.Service.ExploitProtection.WindowsProcessBehaviorMonitor(),
            new LanteLin.Core.ExploitProtection.JsonExploitAuditStore(
                Path.Combine(exploitDir, "alerts.jsonl"),
                Path.Combine(exploitDir, "hardening-audit.log")),
            true, onBehaviorMonitorChanged);
        scope.exploitHandler = exploitService;
        // When the setting says the behavior monitor was on, it is switched back on at startup.
        // When the setting is off, the service's own default is left in place.
        if (behaviorMonitorSettings.Enabled)
        {
            await exploitService.SetBehaviorMonitorAsync(
                new LanteLin.Contracts.SetBehaviorMonitorRequest(true), cancellationToken).ConfigureAwait(false);
        }

        Console.WriteLine(behaviorMonitorSettings.Enabled
            ? "  exploit protection: ready (behavior monitor RESTORED on; mitigation audit + strengthen-only hardening)"
            : "  exploit protection: ready (mitigation audit + behavior monitor [opt-in, off]; strengthen-only hardening)");

        string bootTimeDir = Path.Combine(productDataRoot, "BootTime");
        scope.bootTimeHandler = new LanteLin.Core.BootTime.BootTimeProtectionService(
            new LanteLin.Service.BootTimeProtection.WindowsBootEnvironment(),
            new LanteLin.Service.BootTimeProtection.KernelBootProbe(scope.kernelDriverClient),
            new LanteLin.Core.BootTime.JsonBootSessionEvidenceStore(
                Path.Combine(bootTimeDir, "boot-sessions.jsonl")));
        Console.WriteLine(
            "  boot-time protection: ready (posture + boot-session evidence + health; no ELAM/MVI; safe-degrade)");

        var evidenceAuthority = new LanteLin.Service.Drivers.KernelEvidenceAuthority();
        var kernelLifecycle = new LanteLin.Service.Drivers.KernelDriverLifecycle(
            new LanteLin.Service.Drivers.KernelServiceController(),
            new LanteLin.Service.Drivers.KernelIdentityGate(
                new LanteLin.Service.Drivers.CanonicalManifestSource(),
                new LanteLin.Service.Drivers.KernelServiceController(),
                new LanteLin.Service.Drivers.WindowsAuthenticodeVerifier()),
            new LanteLin.Service.Drivers.KernelCapabilityGate(
                scope.kernelDriverClient,
                new LanteLin.Service.Drivers.WindowsPlatformEnvironment()),
            scope.kernelDriverClient,
            evidenceAuthority,
            new LanteLin.Service.Drivers.KernelActivationAuthority(),
            new LanteLin.Service.Drivers.SettingsKernelActivationIntent(scope.GetCurrentSettings),
            null,
            WriteStatusLine);
        // The lifecycle is evaluated for the service-start trigger before its status is read, so
        // the logged state reflects this start.
        kernelLifecycle.Evaluate(LanteLin.Service.Drivers.LifecycleTrigger.ServiceStart);
        _kernelLifecycle = kernelLifecycle;
        driverStatusHandler = new LanteLin.Service.Drivers.DriverStatusCommandHandler(kernelLifecycle);
        var driverStatus = kernelLifecycle.GetStatus();
        Console.WriteLine($"  kernel driver lifecycle: {driverStatus.RuntimeState} ({driverStatus.Cause})");

        scope.kernelEvidenceHandler = new LanteLin.Service.Drivers.KernelEvidenceService(
            new LanteLin.Service.Drivers.AuthorityGatedEventReader(
                new LanteLin.Service.Drivers.KernelEventReader(scope.kernelDriverClient),
                evidenceAuthority, kernelLifecycle));
        Console.WriteLine(
            "  kernel evidence: ready (cross-view correlation + confidence; advisory only, no rootkit verdict)");

        var evidenceSources = new LanteLin.Core.Detection.IEvidenceSource[]
        {
            new LanteLin.Service.Drivers.AuthorityGatedEvidenceSource(
                new LanteLin.Service.Drivers.KernelEvidenceAdapter(
                    new LanteLin.Service.Drivers.AuthorityGatedEventReader(
                        new LanteLin.Service.Drivers.KernelEventReader(scope.kernelDriverClient),
                        evidenceAuthority, kernelLifecycle)),
                evidenceAuthority, kernelLifecycle),
            new LanteLin.Service.RootkitDetection.WindowsProcessViewProvider(),
            new LanteLin.Service.RootkitDetection.WindowsServiceViewProvider(),
            new LanteLin.Service.Drivers.AuthorityGatedEvidenceSource(
                new LanteLin.Service.RootkitDetection.KernelProcessSetProvider(scope.kernelDriverClient),
                evidenceAuthority, kernelLifecycle)
        };
        var detectionRules = new List<LanteLin.Core.Detection.IDetectionRule>();
        detectionRules.AddRange(LanteLin.Core.Detection.DetectionService.StarterRules());
        detectionRules.AddRange(LanteLin.Core.RootkitDetection.RootkitRulePack.Rules(
            LanteLin.Service.RootkitDetection.ProcessLiveness.IsAlive));
        scope.detectionHandler = new LanteLin.Core.Detection.DetectionService(evidenceSources, detectionRules);
        Console.WriteLine(
            "  detection framework: ready (evidence -> rules -> findings; advisory, explainable, no verdict)");
        Console.WriteLine(
            "  rootkit detection (TCP-3D A+B): user-mode cross-view (process/service); kernel evidence provider deferred to Wave C");

        var networkEvidence = new LanteLin.Service.Drivers.NetworkEvidenceService(
            new LanteLin.Service.Drivers.NetworkEventReader(
                new LanteLin.Service.Drivers.NetworkEvidenceDriverClient()),
            new LanteLin.Service.Drivers.UserModeTcpConnectionProvider(),
            512);
        scope.networkEvidenceHandler = networkEvidence;
        Console.WriteLine(
            "  network evidence (TCP-4A): ready (observe-only WFP connection metadata; advisory, no blocking; ship gated on legal)");
        scope.networkIdsHandler = new LanteLin.Core.Detection.DetectionService(
            new LanteLin.Core.Detection.IEvidenceSource[]
            {
                new LanteLin.Service.Drivers.NetworkEvidenceAdapter(networkEvidence, 256, true)
            },
            LanteLin.Core.NetworkIds.NetworkIdsRulePack.Rules(),
            TimeSpan.FromMinutes(3));
        Console.WriteLine(
            "  network IDS (TCP-4B): ready (advisory IDS-lite findings over network evidence; behavioral rules, no blocking/IPS/feeds)");

        scope.cloudCfg = scope.settingsSnapshot.Settings.CloudProtection;
        var cloudProviders = new LanteLin.Core.CloudIntelligence.CloudProviderRegistry();
        // The cache holds up to 4096 entries, and its lifetime comes from the same CacheTtlHours
        // value the options use.
        var cloudCache = new LanteLin.Core.CloudIntelligence.CloudReputationCache(
            4096, TimeSpan.FromHours(scope.cloudCfg.CacheTtlHours));
        var cloudOptions = new LanteLin.Core.CloudIntelligence.CloudReputationOptions
        {
            Enabled = false,
            LookupTimeout = TimeSpan.FromSeconds(scope.cloudCfg.LookupTimeoutSeconds),
            CacheTtl = TimeSpan.FromHours(scope.cloudCfg.CacheTtlHours)
        };
        var cloudReputation = new LanteLin.Core.CloudIntelligence.CloudReputationService(
            cloudProviders, cloudCache, cloudOptions);
        var cloudEvidence = new LanteLin.Core.CloudIntelligence.CloudReputationEvidenceSource(
            TimeSpan.FromMinutes(10));
        var cloudDetector = new LanteLin.Core.CloudIntelligence.CloudReputationDetector(
            cloudReputation, cloudEvidence);
        // The HTTP timeout is kept above the lookup timeout and never below 5 seconds. For
        // example, a lookup timeout of 3 s gives max(5, 5) = 5 s, and 10 s gives 12 s.
        _cloudHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(5, scope.cloudCfg.LookupTimeoutSeconds + 2))
        };
        Func<LanteLin.Contracts.SetCloudProtectionRequest,
            LanteLin.Core.CloudIntelligence.ICloudReputationProvider> cloudProviderFactory =
            scope.CreateCloudProvider;
        Func<LanteLin.Contracts.SetCloudProtectionRequest, CancellationToken, Task> cloudPersist =
            scope.PersistCloudProtectionAsync;
        var cloudProtection = new LanteLin.Core.CloudIntelligence.CloudProtectionService(
            cloudReputation, cloudDetector, cloudCache, cloudProviders, cloudOptions,
            cloudProviderFactory, cloudPersist);
        cloudProtectionHandler = cloudProtection;
        scope.cloudReputationFindingsHandler = new LanteLin.Core.Detection.DetectionService(
            new LanteLin.Core.Detection.IEvidenceSource[] { cloudEvidence },
            LanteLin.Core.CloudIntelligence.CloudReputationRule.Rules(),
            TimeSpan.FromMinutes(10));
        // Cloud options start disabled. They are switched on through SetCloudProtectionAsync only
        // when the stored settings show both Enabled and ConsentGranted, so a saved Enabled
        // without consent leaves cloud lookups off.
        if (scope.cloudCfg.Enabled && scope.cloudCfg.ConsentGranted)
        {
            await cloudProtection.SetCloudProtectionAsync(
                new LanteLin.Contracts.SetCloudProtectionRequest(true, true, scope.cloudCfg.Endpoint, null, null),
                cancellationToken).ConfigureAwait(false);
        }

        Console.WriteLine(scope.cloudCfg.Enabled && scope.cloudCfg.ConsentGranted
            ? $"  cloud protection (TCP-5A): ON (consented) — {(string.IsNullOrWhiteSpace(scope.cloudCfg.Endpoint) ? "no endpoint configured (offline)" : "endpoint configured")}; advisory, hash-only egress"
            : "  cloud protection (TCP-5A): OFF by default (opt-in + explicit consent required; hash-only egress; offline-first)");

        string darkWebEndpoint = scope.settingsSnapshot.Settings.DarkWeb.Endpoint;
        var breachProviders = new LanteLin.Core.CloudIntelligence.DarkWeb.BreachProviderRegistry();
        var breachOptions = new LanteLin.Core.CloudIntelligence.DarkWeb.BreachIntelligenceOptions
        {
            Enabled = !string.IsNullOrWhiteSpace(darkWebEndpoint)
        };
        // Breach lookups are on only when the DarkWeb endpoint is set; each check still needs the
        // user's consent.
        if (breachOptions.Enabled)
        {
            breachProviders.Register(
                new LanteLin.Core.CloudIntelligence.DarkWeb.HttpBreachProvider(_cloudHttpClient, darkWebEndpoint));
        }

        var breachIntelligence = new LanteLin.Core.CloudIntelligence.DarkWeb.BreachIntelligenceService(
            breachProviders, breachOptions);
        var breachEvidence = new LanteLin.Core.CloudIntelligence.DarkWeb.BreachEvidenceSource(
            TimeSpan.FromHours(12));
        darkWebHandler = new LanteLin.Core.CloudIntelligence.DarkWeb.DarkWebMonitoringService(
            new LanteLin.Core.CloudIntelligence.DarkWeb.BreachDetector(breachIntelligence, breachEvidence),
            breachProviders, breachOptions);
        scope.darkWebFindingsHandler = new LanteLin.Core.Detection.DetectionService(
            new LanteLin.Core.Detection.IEvidenceSource[] { breachEvidence },
            LanteLin.Core.CloudIntelligence.DarkWeb.BreachRiskRule.Rules(),
            TimeSpan.FromHours(12));
        Console.WriteLine(breachOptions.Enabled
            ? "  dark web monitoring (TCP-5B): ON — breach endpoint configured (advisory breach lookup; k-anonymized, consent-gated)"
            : "  dark web monitoring (TCP-5B): ready (advisory breach lookup; vendor-neutral, k-anonymized, consent-gated, offline-first, DEFAULT OFF — no provider configured; ship gated on license + privacy/legal)");

        string preventionDir = Path.Combine(productDataRoot, "NetworkPrevention");
        try
        {
            Directory.CreateDirectory(preventionDir);
        }
        catch
        {
        }

        scope.preventionAuditLog = Path.Combine(preventionDir, "audit.log");
        Action<string> preventionAudit = scope.AppendPreventionAudit;
        Func<IEnumerable<string>> extraCidrs = GetLocalNetworkServerAddresses;
        var preventionSettings = scope.settingsSnapshot.Settings.NetworkPrevention;
        Action<LanteLin.Contracts.NetworkPreventionSnapshot> preventionSnapshotChanged =
            scope.OnPreventionSnapshotChanged;
        scope.networkPreventionService = new LanteLin.Service.Drivers.NetworkPreventionService(
            new LanteLin.Service.Drivers.NetworkPreventionDriverClient(),
            new LanteLin.Core.NetworkPrevention.DefaultSafetyAllowlist(extraCidrs),
            null, preventionAudit, 256, preventionSnapshotChanged);
        scope.networkPreventionHandler = scope.networkPreventionService;
        // Restore is called when protection is enabled, and also when it is disabled but rules
        // exist, so saved rules survive a restart while enforcement stays off.
        if (preventionSettings.Enabled || preventionSettings.Rules.Count > 0)
        {
            scope.networkPreventionService.Restore(preventionSettings.Enabled, preventionSettings.Rules);
        }

        // The prevention heartbeat runs every 3000 ms, with the first tick 3000 ms after startup.
        _preventionHeartbeatTimer = new Timer(scope.OnPreventionHeartbeat, null, 3000, 3000);
        Console.WriteLine(preventionSettings.Enabled
            ? $"  network prevention (TCP-4C): configuration reloaded (enabled, {preventionSettings.Rules.Count} rule(s)); enforcement driver-gated (Phase C)"
            : "  network prevention (TCP-4C): ready (operator-approved blocking, default OFF; config persists; enforcement-only driver, ship gated on legal)");

        var categoryProviders = new LanteLin.Core.CloudIntelligence.Parental.CategoryProviderRegistry();
        var categoryCatalog = StartupScope.LoadCategoryCatalog();
        categoryProviders.Register(
            new LanteLin.Core.CloudIntelligence.Parental.Providers.LocalCatalogCategoryProvider(categoryCatalog));
        var categoryOptions = new LanteLin.Core.CloudIntelligence.Parental.CategoryIntelligenceOptions
        {
            Enabled = categoryCatalog.Count > 0
        };
        var categoryCache = new LanteLin.Core.CloudIntelligence.Parental.CategoryCache(
            4096, TimeSpan.FromHours(12));
        var categoryIntelligence = new LanteLin.Core.CloudIntelligence.Parental.CategoryIntelligenceService(
            categoryProviders, categoryCache, categoryOptions);
        var categoryEvidence = new LanteLin.Core.CloudIntelligence.Parental.CategoryEvidenceSource(
            TimeSpan.FromHours(12));
        var parentalPolicy = new LanteLin.Core.CloudIntelligence.Parental.ParentalPolicyStore(
            Path.Combine(productDataRoot, "Parental", "policy.json"));
        var parentalPlanner = new LanteLin.Core.CloudIntelligence.Parental.ParentalControlPlanner(null);
        scope.parentalHandler = new LanteLin.Core.CloudIntelligence.ParentalControlService(
            parentalPolicy, categoryIntelligence, categoryEvidence, parentalPlanner,
            scope.networkPreventionHandler, categoryProviders, categoryOptions);
        scope.parentalFindingsHandler = new LanteLin.Core.Detection.DetectionService(
            new LanteLin.Core.Detection.IEvidenceSource[] { categoryEvidence },
            LanteLin.Core.CloudIntelligence.Parental.CategoryClassificationRule.Rules(),
            TimeSpan.FromHours(12));
        Console.WriteLine(categoryCatalog.Count > 0
            ? $"  parental control (TCP-5C): ON — local category catalog, {categoryCatalog.Count} entries (category-based policy over TCP-4C enforcement; fail-open)"
            : "  parental control (TCP-5C): ready (category-based policy over TCP-4C enforcement; vendor-neutral, fail-open, DEFAULT OFF — no provider configured; ship gated on child-privacy/legal + license)");

        string authorizationDir = LanteLin.Core.Hosting.AuthorizationPathResolver.DirectoryForMode(scope.mode);
        var authorizationStore = new LanteLin.Core.Authorization.JsonAuthorizationStore(
            Path.Combine(authorizationDir, "authorization.json"));
        var authorizationAudit = new LanteLin.Core.Authorization.JsonlAuthorizationAudit(
            Path.Combine(authorizationDir, "authorization-audit.jsonl"));
        var authorizationVerifier = new LanteLin.Core.Authorization.AuthorizationVerifier(authorizationStore);
        var tokenIssuer = new LanteLin.Core.Authorization.AuthorizationTokenIssuer();
        var requirementStore = new LanteLin.Core.Authorization.AuthorizationRequirementStore();
        // A new session id is made on every service start and shared by the command handler and
        // the enforcement gate.
        string authorizationSessionId = Guid.NewGuid().ToString("N");
        var authorizationHandler = new LanteLin.Core.Authorization.AuthorizationCommandHandler(
            LanteLin.Core.Authorization.ProtectedOperationCatalogue.Instance,
            authorizationVerifier, authorizationStore, tokenIssuer,
            new LanteLin.Core.Authorization.AuthorizationThrottle(),
            authorizationAudit, authorizationSessionId, null, requirementStore);
        // Startup continues even when authorization storage is not writable. The condition is only
        // reported and logged.
        bool storageWritable = authorizationStore.ProbeHealthy();
        Console.WriteLine(
            $"  password protection: storage {(storageWritable ? "writable" : "NOT WRITABLE")} ({scope.mode} mode) at {authorizationDir}" +
            (storageWritable ? string.Empty : " — " + authorizationStore.LastProbeError));
        if (storageWritable)
        {
            _log.Info($"[Authorization] Storage ready ({scope.mode} mode): {authorizationDir}");
        }
        else
        {
            _log.Error(
                $"[Authorization] Storage NOT writable ({scope.mode} mode) at {authorizationDir}: {authorizationStore.LastProbeError}",
                null);
        }

        // A state source is left null when its handler was not built, so the resolver never calls
        // a missing handler.
        var enforcementGate = new LanteLin.Core.Authorization.AuthorizationEnforcementGate(
            new LanteLin.Core.Authorization.ProtectedOperationResolver(
                new LanteLin.Core.Authorization.DelegatingProtectedStateSnapshotProvider
                {
                    Settings = scope.settingsCommandHandler is null ? null : scope.GetSettingsSnapshotAsync,
                    UsbPolicy = scope.usbHandler is null ? null : scope.GetUsbPolicyAsync,
                    UpdateAutoCheck = scope.GetUpdateAutoCheckAsync,
                    ParentalProfiles = scope.parentalHandler is null ? null : scope.GetParentalProfilesAsync,
                    ActiveParentalProfileId =
                        scope.parentalHandler is null ? null : scope.GetActiveParentalProfileIdAsync,
                    BaselineExists = scope.BaselineExistsAsync,
                    ScheduledTasks = scope.schedulerHandler is null ? null : scope.GetScheduledTasksAsync,
                    QuarantineItem = scope.quarantineHandler is null ? null : scope.GetQuarantineItemAsync
                }),
            authorizationVerifier, authorizationStore, tokenIssuer, authorizationAudit, authorizationSessionId,
            null, requirementStore,
            LanteLin.Core.Authorization.ProtectedOperationCatalogue.Instance);
        Console.WriteLine(
            "  settings authorization: ready (password verify + scoped tokens; central enforcement gate ACTIVE)");

        var scanHistoryHandler = new LanteLin.Core.Scanning.ScanHistoryCommandHandler(scanHistory);
        _host = new LanteLin.Service.Ipc.NamedPipeScanHost(
            scope.scanHandler, null, 4,
            scope.quarantineHandler, licenseHandler,
            trialActivationHandler, updateHandler, realtimeStatusHandler,
            scope.settingsCommandHandler, serviceControlHandler, vulnHandler,
            startupHandler, tamperHandler, wifiHandler, urlCheckHandler, scope.firewallHandler, scope.patchHandler,
            tamperHardeningHandler, firewallRuleHandler,
            scope.watchdogHistoryHandler, scope.webProtectionMgmtHandler, scope.dataProtectionHandler,
            scope.systemSecurityHandler, backupService, scope.deviceHealthHandler, scope.usbHandler, reportHandler,
            scope.clamAvStatusHandler, authorizationHandler, securityUtilityHandler, scope.appInventoryHandler,
            scope.baselineHandler, privacyHandler, maintenanceHandler, scope.actionCenterHandler,
            scanIntelligenceHandler, scope.timelineHandler, scope.remediationHandler,
            reportPackHandler, scope.schedulerHandler, threatDashboardHandler, productHealthHandler,
            configurationHandler, operationsHandler, emailProtection, channelProtection,
            scope.exploitHandler, scope.bootTimeHandler, scope.kernelEvidenceHandler, driverStatusHandler,
            scope.detectionHandler, scope.networkEvidenceHandler, scope.networkIdsHandler,
            scope.networkPreventionHandler,
            cloudProtectionHandler, scope.cloudReputationFindingsHandler, darkWebHandler,
            scope.darkWebFindingsHandler, scope.parentalHandler, scope.parentalFindingsHandler,
            exclusionHandler, scanHistoryHandler, enforcementGate, _log);
        // The host starts only after every handler above exists, because it receives them all at
        // construction.
        await _host.StartAsync(cancellationToken);
        Console.WriteLine("IPC host listening on \\\\.\\pipe\\LanteLin.Control.");
        _log.Info("IPC host listening on \\\\.\\pipe\\LanteLin.Control. Startup complete.");
        // This await lasts for the life of the service, until the token is cancelled.
        await RunUntilStoppedAsync(cancellationToken);
    }
}
