/*
 * Serves the local control channel: an accept loop creates named pipe server instances one at a
 * time and hands each connected instance to its own client task. That task reads framed JSON
 * requests, checks the thread identity and answers each request through DispatchAsync.
 * DispatchAsync parses the request, passes it through the optional enforcement gate (evaluate,
 * reconfirm, record outcome), and DispatchToHandlerAsync maps the command to one of the injected
 * handlers, serializing its result as the response payload. The accept loop and client tasks share
 * a live-instance count that decides whether the next instance must be the first of its name.
 * StopAsync cancels the token StartAsync linked and waits for the loop, which in turn waits for
 * its client tasks.
 */
using System.IO.Pipes;
using System.Security.Principal;
using LanteLin.Contracts;
using LanteLin.Core;
using LanteLin.Core.Authorization;
using LanteLin.Core.Exclusions;
using LanteLin.Core.Firewall;
using LanteLin.Core.Hosting;
using LanteLin.Core.Licensing;
using LanteLin.Core.NetworkPrevention;
using LanteLin.Core.Quarantine;
using LanteLin.Core.Startup;
using LanteLin.Core.Diagnostics;
using LanteLin.Core.PatchMonitoring;
using LanteLin.Core.Privacy;
using LanteLin.Core.Realtime;
using LanteLin.Core.Scanning;
using LanteLin.Core.Scheduling2;
using LanteLin.Core.Settings;
using LanteLin.Core.DataProtection;
using LanteLin.Core.SystemSecurity;
using LanteLin.Core.Backup;
using LanteLin.Core.DeviceHealth;
using LanteLin.Core.Tamper;
using LanteLin.Core.Timeline;
using LanteLin.Core.ThreatDashboard;
using LanteLin.Core.CloudIntelligence;
using LanteLin.Core.CloudIntelligence.DarkWeb;
using LanteLin.Core.CloudIntelligence.Parental;
using LanteLin.Core.Communication;
using LanteLin.Core.Configuration;
using LanteLin.Core.Maintenance;
using LanteLin.Core.Operations;
using LanteLin.Core.Reports;
using LanteLin.Core.Remediation;
using LanteLin.Core.Update;
using LanteLin.Core.AppInventory;
using LanteLin.Core.Baseline;
using LanteLin.Core.BootTime;
using LanteLin.Core.DriverLifecycle;
using LanteLin.Core.Detection;
using LanteLin.Core.ExploitProtection;
using LanteLin.Core.KernelEvidence;
using LanteLin.Core.NetworkEvidence;
using LanteLin.Core.Trial;
using LanteLin.Core.Usb;
using LanteLin.Core.Utilities;
using LanteLin.Core.ActionCenter;
using LanteLin.Core.ScanIntelligence;
using LanteLin.Core.VulnAssessment;
using LanteLin.Core.WebProtection;
using LanteLin.Core.Wifi;
using LanteLin.Core.Watchdog;

namespace LanteLin.Service.Ipc;

/// <summary>
/// Host for the local control channel: a named pipe (created with a hardened ACL on Windows) carrying length-prefixed JSON
/// messages (<see cref="LanteLin.Contracts.IpcFraming"/>). Each request passes the optional authorization gate and is then
/// delegated to the command handler registered for it; a command whose handler is absent is answered as unavailable.
///
/// <para>Pipe contention: if another process already serves the control pipe name, the accept loop keeps retrying every second
/// instead of sharing the name, and logs the contention at most once a minute.</para>
/// </summary>
public sealed class NamedPipeScanHost : IScanControlHost
{
    /// <summary>
    /// Name given to every pipe instance; it defaults to "LanteLin.Control" in the constructor. Off
    /// Windows it also decides which socket file TryRemoveStaleSocket probes: a rooted name is used
    /// as a path directly, otherwise it is placed under the temp directory with a prefix.
    /// </summary>
    private readonly string _pipeName;
    /// <summary>
    /// Never null after construction, because a missing log falls back to NullServiceLog.Instance,
    /// so the rest of the class logs without null checks.
    /// </summary>
    private readonly IServiceLog _log;
    /// <summary>
    /// The only required handler: the constructor throws ArgumentNullException without it. That is
    /// why the five scan commands call it with no availability check.
    /// </summary>
    private readonly IScanCommandHandler _handler;
    /// <summary>
    /// Serves the five quarantine commands. RestoreQuarantine also calls its GetAsync before
    /// restoring when the caller asks for an exclusion, because the record is gone afterwards.
    /// </summary>
    private readonly IQuarantineCommandHandler? _quarantineHandler;
    /// <summary>
    /// Serves the three exclusion commands and also receives the exclusions added after a
    /// successful restore. When it is null, that post-restore step is skipped silently while the
    /// restore itself still runs.
    /// </summary>
    private readonly IExclusionCommandHandler? _exclusionHandler;
    private readonly ILicenseCommandHandler? _licenseHandler;
    /// <summary>
    /// Also tested for ITrialNoticeCommandHandler when AcknowledgeTrialNotice arrives; trial
    /// notices have no field of their own.
    /// </summary>
    private readonly ILicenseActivationCommandHandler? _licenseActivationHandler;
    private readonly IUpdateIpcHandler? _updateHandler;
    private readonly IRealtimeStatusCommandHandler? _realtimeStatusHandler;
    private readonly ISettingsCommandHandler? _settingsHandler;
    private readonly IServiceControlCommandHandler? _serviceControlHandler;
    private readonly IVulnerabilityAssessmentCommandHandler? _vulnAssessmentHandler;
    private readonly IStartupProtectionCommandHandler? _startupHandler;
    private readonly ITamperProtectionCommandHandler? _tamperHandler;
    private readonly ITamperHardeningCommandHandler? _tamperHardeningHandler;
    private readonly IWifiCommandHandler? _wifiHandler;
    /// <summary>
    /// Serves only CheckUrl. The allowlist, history, override, health and heartbeat commands go to
    /// _webProtectionHandler2, and both fields report absence through the same
    /// WebProtectionUnavailable text.
    /// </summary>
    private readonly IUrlCheckCommandHandler? _webProtectionHandler;
    private readonly IFirewallCommandHandler? _firewallHandler;
    private readonly IFirewallRuleCommandHandler? _firewallRuleHandler;
    private readonly IPatchCommandHandler? _patchHandler;
    private readonly IWatchdogHistoryCommandHandler? _watchdogHistoryHandler;
    private readonly IWebProtectionCommandHandler? _webProtectionHandler2;
    private readonly IDataProtectionCommandHandler? _dataProtectionHandler;
    private readonly ISystemSecurityCommandHandler? _systemSecurityHandler;
    private readonly IBackupCommandHandler? _backupHandler;
    private readonly IDeviceHealthCommandHandler? _deviceHealthHandler;
    private readonly IUsbCommandHandler? _usbHandler;
    private readonly IReportCommandHandler? _reportHandler;
    private readonly IClamAvStatusCommandHandler? _clamAvStatusHandler;
    /// <summary>
    /// Receives the caller identity along with each of its requests, unlike most handlers here,
    /// which see only the deserialized payload.
    /// </summary>
    private readonly IAuthorizationCommandHandler? _authorizationHandler;
    /// <summary>
    /// When null, DispatchAsync skips evaluation, reconfirmation and outcome recording entirely,
    /// and every parsed request goes straight to its handler. When set, it sees every parsed
    /// request before any handler runs.
    /// </summary>
    private readonly IAuthorizationEnforcementGate? _enforcementGate;
    private readonly ISecurityUtilityCommandHandler? _securityUtilityHandler;
    private readonly IApplicationInventoryCommandHandler? _appInventoryHandler;
    private readonly ISecurityBaselineCommandHandler? _baselineHandler;
    private readonly IPrivacyCommandHandler? _privacyHandler;
    private readonly IMaintenanceCommandHandler? _maintenanceHandler;
    private readonly IActionCenterCommandHandler? _actionCenterHandler;
    private readonly IScanIntelligenceCommandHandler? _scanIntelligenceHandler;
    private readonly ITimelineCommandHandler? _timelineHandler;
    private readonly IRemediationCommandHandler? _remediationHandler;
    private readonly IReportPackCommandHandler? _reportPackHandler;
    private readonly IUnifiedSchedulerHandler? _schedulerHandler;
    private readonly IThreatDashboardCommandHandler? _threatDashboardHandler;
    private readonly IProductHealthCommandHandler? _productHealthHandler;
    private readonly IConfigurationCommandHandler? _configurationHandler;
    private readonly IOperationsCommandHandler? _operationsHandler;
    private readonly IEmailProtectionCommandHandler? _emailHandler;
    private readonly IChannelProtectionCommandHandler? _channelHandler;
    private readonly IExploitProtectionCommandHandler? _exploitHandler;
    private readonly IBootTimeProtectionCommandHandler? _bootTimeHandler;
    private readonly IKernelEvidenceCommandHandler? _kernelEvidenceHandler;
    private readonly IDriverStatusCommandHandler? _driverStatusHandler;
    /// <summary>
    /// Five fields share IDetectionCommandHandler: this one, _networkIdsHandler,
    /// _cloudReputationFindingsHandler, _darkWebFindingsHandler and _parentalFindingsHandler. Each
    /// answers a different findings command with the same GetFindingsRequest payload and the same
    /// GetFindingsAsync call, so only the constructor parameter it was passed through decides which
    /// source serves which command.
    /// </summary>
    private readonly IDetectionCommandHandler? _detectionHandler;
    private readonly INetworkEvidenceCommandHandler? _networkEvidenceHandler;
    private readonly IDetectionCommandHandler? _networkIdsHandler;
    private readonly INetworkPreventionCommandHandler? _networkPreventionHandler;
    private readonly ICloudProtectionCommandHandler? _cloudProtectionHandler;
    private readonly IDetectionCommandHandler? _cloudReputationFindingsHandler;
    private readonly IDarkWebCommandHandler? _darkWebHandler;
    private readonly IDetectionCommandHandler? _darkWebFindingsHandler;
    private readonly IParentalControlCommandHandler? _parentalHandler;
    private readonly IDetectionCommandHandler? _parentalFindingsHandler;
    private readonly IScanHistoryCommandHandler? _scanHistoryHandler;
    /// <summary>
    /// Passed unchanged as the instance limit to every pipe creation; it defaults to 4. Both the
    /// instance waiting for a client and the instances already connected count against it. When the
    /// limit is hit, creation fails and the loop's non-exclusive branch pauses and retries.
    /// </summary>
    private readonly int _maxServerInstances;

    /// <summary>
    /// Linked to the token given to StartAsync, so either that token or StopAsync stops the accept
    /// loop and every client task, since they all receive its Token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The running AcceptLoopAsync task. StopAsync awaits it, and it finishes only after the client
    /// tasks it started have finished.
    /// </summary>
    private Task? _acceptLoop;

    /// <summary>
    /// Pipe instances created by this host and not yet disposed: the accept loop increments this when it creates an
    /// instance, and the instance is counted down again once it has been disposed. While zero, this process serves no
    /// instance, so the next instance is created as the first instance of the name. Interlocked.
    /// </summary>
    private int _liveInstances;

    /// <summary>
    /// UTC ticks of the last "already served by another process" log line; limits that line to one per minute.
    /// </summary>
    private long _lastSquatterLogUtcTicks;

    /// <summary>
    /// Set while the pipe name is held by another process; cleared, with a log line, as soon as a first-instance
    /// claim succeeds again.
    /// </summary>
    private bool _squatterEpisode;

    /// <summary>
    /// Stores the collaborators as given; only handler is validated. Every feature handler is
    /// optional, and a null one turns its commands into a failure response rather than an error.
    /// Because five parameters share IDetectionCommandHandler, swapping them positionally still
    /// compiles and silently routes one findings command to another source; passing them by name
    /// avoids that.
    /// </summary>
    public NamedPipeScanHost(
        IScanCommandHandler handler,
        string? pipeName = null,
        int maxServerInstances = 4,
        IQuarantineCommandHandler? quarantineHandler = null,
        ILicenseCommandHandler? licenseHandler = null,
        ILicenseActivationCommandHandler? licenseActivationHandler = null,
        IUpdateIpcHandler? updateHandler = null,
        IRealtimeStatusCommandHandler? realtimeStatusHandler = null,
        ISettingsCommandHandler? settingsHandler = null,
        IServiceControlCommandHandler? serviceControlHandler = null,
        IVulnerabilityAssessmentCommandHandler? vulnAssessmentHandler = null,
        IStartupProtectionCommandHandler? startupHandler = null,
        ITamperProtectionCommandHandler? tamperHandler = null,
        IWifiCommandHandler? wifiHandler = null,
        IUrlCheckCommandHandler? webProtectionHandler = null,
        IFirewallCommandHandler? firewallHandler = null,
        IPatchCommandHandler? patchHandler = null,
        ITamperHardeningCommandHandler? tamperHardeningHandler = null,
        IFirewallRuleCommandHandler? firewallRuleHandler = null,
        IWatchdogHistoryCommandHandler? watchdogHistoryHandler = null,
        IWebProtectionCommandHandler? webProtectionHandler2 = null,
        IDataProtectionCommandHandler? dataProtectionHandler = null,
        ISystemSecurityCommandHandler? systemSecurityHandler = null,
        IBackupCommandHandler? backupHandler = null,
        IDeviceHealthCommandHandler? deviceHealthHandler = null,
        IUsbCommandHandler? usbHandler = null,
        IReportCommandHandler? reportHandler = null,
        IClamAvStatusCommandHandler? clamAvStatusHandler = null,
        IAuthorizationCommandHandler? authorizationHandler = null,
        ISecurityUtilityCommandHandler? securityUtilityHandler = null,
        IApplicationInventoryCommandHandler? appInventoryHandler = null,
        ISecurityBaselineCommandHandler? baselineHandler = null,
        IPrivacyCommandHandler? privacyHandler = null,
        IMaintenanceCommandHandler? maintenanceHandler = null,
        IActionCenterCommandHandler? actionCenterHandler = null,
        IScanIntelligenceCommandHandler? scanIntelligenceHandler = null,
        ITimelineCommandHandler? timelineHandler = null,
        IRemediationCommandHandler? remediationHandler = null,
        IReportPackCommandHandler? reportPackHandler = null,
        IUnifiedSchedulerHandler? schedulerHandler = null,
        IThreatDashboardCommandHandler? threatDashboardHandler = null,
        IProductHealthCommandHandler? productHealthHandler = null,
        IConfigurationCommandHandler? configurationHandler = null,
        IOperationsCommandHandler? operationsHandler = null,
        IEmailProtectionCommandHandler? emailHandler = null,
        IChannelProtectionCommandHandler? channelHandler = null,
        IExploitProtectionCommandHandler? exploitHandler = null,
        IBootTimeProtectionCommandHandler? bootTimeHandler = null,
        IKernelEvidenceCommandHandler? kernelEvidenceHandler = null,
        IDriverStatusCommandHandler? driverStatusHandler = null,
        IDetectionCommandHandler? detectionHandler = null,
        INetworkEvidenceCommandHandler? networkEvidenceHandler = null,
        IDetectionCommandHandler? networkIdsHandler = null,
        INetworkPreventionCommandHandler? networkPreventionHandler = null,
        ICloudProtectionCommandHandler? cloudProtectionHandler = null,
        IDetectionCommandHandler? cloudReputationFindingsHandler = null,
        IDarkWebCommandHandler? darkWebHandler = null,
        IDetectionCommandHandler? darkWebFindingsHandler = null,
        IParentalControlCommandHandler? parentalHandler = null,
        IDetectionCommandHandler? parentalFindingsHandler = null,
        IExclusionCommandHandler? exclusionHandler = null,
        IScanHistoryCommandHandler? scanHistoryHandler = null,
        IAuthorizationEnforcementGate? enforcementGate = null,
        IServiceLog? log = null)
    {
        _log = log ?? NullServiceLog.Instance;
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _pipeName = pipeName ?? "LanteLin.Control";
        // Not range-checked here; the value is first used when the accept loop creates its first
        // pipe instance.
        _maxServerInstances = maxServerInstances;
        _quarantineHandler = quarantineHandler;
        _licenseHandler = licenseHandler;
        _licenseActivationHandler = licenseActivationHandler;
        _updateHandler = updateHandler;
        _realtimeStatusHandler = realtimeStatusHandler;
        _settingsHandler = settingsHandler;
        _serviceControlHandler = serviceControlHandler;
        _vulnAssessmentHandler = vulnAssessmentHandler;
        _startupHandler = startupHandler;
        _tamperHandler = tamperHandler;
        _wifiHandler = wifiHandler;
        _webProtectionHandler = webProtectionHandler;
        _firewallHandler = firewallHandler;
        _patchHandler = patchHandler;
        _tamperHardeningHandler = tamperHardeningHandler;
        _firewallRuleHandler = firewallRuleHandler;
        _watchdogHistoryHandler = watchdogHistoryHandler;
        _webProtectionHandler2 = webProtectionHandler2;
        _dataProtectionHandler = dataProtectionHandler;
        _systemSecurityHandler = systemSecurityHandler;
        _backupHandler = backupHandler;
        _deviceHealthHandler = deviceHealthHandler;
        _usbHandler = usbHandler;
        _reportHandler = reportHandler;
        _clamAvStatusHandler = clamAvStatusHandler;
        _authorizationHandler = authorizationHandler;
        _securityUtilityHandler = securityUtilityHandler;
        _appInventoryHandler = appInventoryHandler;
        _baselineHandler = baselineHandler;
        _privacyHandler = privacyHandler;
        _maintenanceHandler = maintenanceHandler;
        _actionCenterHandler = actionCenterHandler;
        _scanIntelligenceHandler = scanIntelligenceHandler;
        _timelineHandler = timelineHandler;
        _remediationHandler = remediationHandler;
        _reportPackHandler = reportPackHandler;
        _schedulerHandler = schedulerHandler;
        _threatDashboardHandler = threatDashboardHandler;
        _productHealthHandler = productHealthHandler;
        _configurationHandler = configurationHandler;
        _operationsHandler = operationsHandler;
        _emailHandler = emailHandler;
        _channelHandler = channelHandler;
        _exploitHandler = exploitHandler;
        _bootTimeHandler = bootTimeHandler;
        _kernelEvidenceHandler = kernelEvidenceHandler;
        _driverStatusHandler = driverStatusHandler;
        _detectionHandler = detectionHandler;
        _networkEvidenceHandler = networkEvidenceHandler;
        _networkIdsHandler = networkIdsHandler;
        _networkPreventionHandler = networkPreventionHandler;
        _cloudProtectionHandler = cloudProtectionHandler;
        _cloudReputationFindingsHandler = cloudReputationFindingsHandler;
        _darkWebHandler = darkWebHandler;
        _darkWebFindingsHandler = darkWebFindingsHandler;
        _parentalHandler = parentalHandler;
        _parentalFindingsHandler = parentalFindingsHandler;
        _exclusionHandler = exclusionHandler;
        _scanHistoryHandler = scanHistoryHandler;
        _enforcementGate = enforcementGate;
    }

    /// <summary>
    /// Returns at once because the loop runs on the thread pool, so the pipe instance may not exist
    /// yet when the returned task completes.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linking means that cancelling the host's token or calling StopAsync both end the loop
        // and all client tasks through one token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancellationToken.None makes Task.Run always start the delegate. If the linked token is
        // already cancelled, the loop's while condition fails immediately and the task completes
        // normally, instead of Task.Run returning a cancelled task.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels first, then waits. The loop leaves its wait or delay, disposes its pending instance,
    /// and waits for every client task before the awaited task completes. If StartAsync never ran,
    /// both fields are null and this returns without doing anything.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _cts?.Cancel();
        if (_acceptLoop is not null)
        {
            // The loop catches its own OperationCanceledException, so cancellation normally shows
            // up as plain completion. These catches cover anything that still escapes, such as a
            // creation error other than IOException or UnauthorizedAccessException, so shutdown
            // always finishes.
            try { await _acceptLoop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch { /* best-effort shutdown */ }
        }
    }

    /// <summary>
    /// Creates a pipe instance for the next connection. While this process serves no live instance, the instance is
    /// created as the first instance of the name, so creation fails if another process already holds it; otherwise an
    /// additional instance is created under the name this process already serves. On Windows the instance carries the
    /// hardened pipe security.
    /// </summary>
    private NamedPipeServerStream CreatePipeServer(bool claimExclusive)
    {
        // Example: with no live instance the options are Asynchronous plus FirstPipeInstance, so
        // creation fails if any process already has an instance of the name. With one or more live
        // instances the options are just Asynchronous, and the new instance joins the ones this
        // process holds. Asynchronous lets the connection wait and the framed reads run as
        // cancellable overlapped I/O.
        var mode = PipeOptions.Asynchronous | (claimExclusive ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        if (OperatingSystem.IsWindows())
        {
            // The hardened security is built for the SID of the account this process runs as; that
            // value is passed on unchanged.
            var sid = WindowsIdentity.GetCurrent().User;
            var security = WindowsPipeCallerIdentity.BuildHardenedSecurity(sid);
#pragma warning disable CA1416 // platform-gated (IsWindows)
            // Byte mode because message boundaries come from IpcFraming's length prefix, not from
            // pipe messages. HandleInheritability.None keeps the handle out of child processes,
            // and the final default argument requests no additional access rights.
            return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, _maxServerInstances,
                PipeTransmissionMode.Byte, mode, inBufferSize: 0, outBufferSize: 0, security,
                System.IO.HandleInheritability.None, default);
#pragma warning restore CA1416
        }
        // Off Windows no ACL is attached; the instance gets the platform's default permissions.
        return CreatePlainServer(mode);
    }

    /// <summary>
    /// Uses the same name, direction, instance limit and byte mode as the Windows branch, so both
    /// platforms frame messages the same way. Only the options differ between first and additional
    /// instances.
    /// </summary>
    private NamedPipeServerStream CreatePlainServer(PipeOptions options) =>
        new(_pipeName, PipeDirection.InOut, _maxServerInstances, PipeTransmissionMode.Byte, options);

    /// <summary>
    /// Records that the pipe name is held by another process. The contention flag is always set; the log line is
    /// written at most once per minute so that the one-second retry loop does not flood the log.
    /// </summary>
    private void NotePipeNameHeldByAnotherProcess()
    {
        // Set before the rate check so that even a suppressed occurrence marks the episode. The
        // next successful exclusive claim then writes the single "restored" line.
        _squatterEpisode = true;
        var now = DateTime.UtcNow.Ticks;
        // The stored value starts at 0, so the first contention in the process's lifetime is
        // always logged.
        var last = Interlocked.Read(ref _lastSquatterLogUtcTicks);
        // 60,000 ms times 10,000 ticks per millisecond is 600,000,000 ticks, one minute. With the
        // accept loop retrying each second, a call at t=0 logs, the calls at t=1 s through t=59 s
        // return early, and the call at t=60 s logs again.
        const long LogWindowTicks = 60_000L * TimeSpan.TicksPerMillisecond;
        // If the clock moves backwards, the difference is negative and stays below the window, so
        // the line remains suppressed until a minute past the stored time.
        if (now - last < LogWindowTicks) return;
        // Updated only when a line is written, so the window counts from the last logged line, not
        // from the last contention.
        Interlocked.Exchange(ref _lastSquatterLogUtcTicks, now);
        // Logged at error level with no exception object; the text names the pipe and tells the
        // operator that IPC stays down and retries every second.
        _log.Error(
            "[Ipc] SECURITY: another process is already serving the control pipe '" + _pipeName + "'. " +
            "This service refuses to co-serve a pipe name it does not own; IPC stays unavailable until the " +
            "name is free (retrying every second). A stale or impostor LanteLin process may be running on " +
            "this machine; find and remove it.", null);
    }

    /// <summary>Deletes the Unix socket behind the pipe name when connecting to it is refused (no process serves it).</summary>
    private bool TryRemoveStaleSocket()
    {
        // Example: "LanteLin.Control" is not rooted, so the probe targets the temp directory
        // joined with "CoreFxPipe_LanteLin.Control", while a rooted name such as "/run/x.sock" is
        // used unchanged. This follows how .NET places a named pipe's Unix domain socket, so the
        // naming here must stay in step with it.
        var path = Path.IsPathRooted(_pipeName) ? _pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipeName);
        // Any socket error other than a refused connection, such as there being no file at the
        // path, reaches the final catch and returns false. The accept loop then takes the normal
        // contention path.
        try
        {
            // A throwaway client socket; the using declaration disposes it on every exit,
            // including the case where a listener accepted the connection.
            using var probe = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix,
                System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
            probe.Connect(new System.Net.Sockets.UnixDomainSocketEndPoint(path));
            // A successful connect means some process is listening on the socket, so the file is
            // left alone and the caller reports contention.
            return false;
        }
        catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
        {
            // Only a refused connection counts as stale: the file exists but nothing accepts on
            // it. Returning true makes the accept loop retry the exclusive claim at once, without
            // the one-second delay. A delete that throws returns false so the contention path runs
            // instead.
            try { File.Delete(path); return true; } catch { return false; }
        }
        catch { return false; }
    }

    /// <summary>
    /// Keeps one instance waiting for a client at a time. It creates an instance, waits for a
    /// connection, starts HandleClientAsync on it, and only then creates the next one. Client tasks
    /// are collected so the loop can wait for them on the way out.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Touched only by this loop, so it needs no locking. It grows by one per accepted
        // connection and shrinks when RemoveAll drops finished tasks.
        var clients = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            // While this process serves no instance, the new instance must be the first one of the name; if that
            // fails, another process holds the name and we keep retrying every second. With instances already live,
            // a failed creation is retried after a short pause.
            var claimExclusive = Volatile.Read(ref _liveInstances) == 0;
            // Only IOException and UnauthorizedAccessException are treated as a busy or held name.
            // Any other exception from creation leaves the loop, and StopAsync swallows it.
            NamedPipeServerStream attempt;
            try { attempt = CreatePipeServer(claimExclusive); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The name is still held (by us mid-handoff or by another process).
                if (claimExclusive)
                {
                    // Off Windows the pipe is a socket file, which a killed process leaves behind:
                    // one that nobody listens on is removed and the claim retried at once.
                    if (!OperatingSystem.IsWindows() && TryRemoveStaleSocket()) continue;
                    // Reached when the first-instance claim fails and either this is Windows or
                    // the socket still has a listener or could not be removed.
                    NotePipeNameHeldByAnotherProcess();
                    // The delay observes the token, so a StopAsync during the one-second wait ends
                    // the loop at once through break instead of waiting out the second.
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                else
                {
                    // A failure while instances are already live is local to this process, for
                    // example the instance limit being reached while every instance is connected.
                    // It is retried after a short 50 ms pause with no log line.
                    try { await Task.Delay(50, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                // Both branches loop back and recompute claimExclusive, because a client
                // disconnecting during the pause may have brought the live count to zero.
                continue;
            }
            // Counted as soon as it exists, before any client connects, so the waiting instance
            // keeps the next creation non-exclusive. HandleClientAsync, or the wait's error paths
            // below, count it down again.
            Interlocked.Increment(ref _liveInstances);
            // Only an exclusive success ends a contention episode. Clearing the flag here means
            // the info line is written once per episode, not on every first-instance claim.
            if (claimExclusive && _squatterEpisode)
            {
                _squatterEpisode = false;
                _log.Info("[Ipc] Control pipe '" + _pipeName + "' claimed exclusively; single authority restored.");
            }
            // Wait for a client on this instance; the connection is then handled on its own task while the loop
            // creates the next instance.
            try { await attempt.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Dispose and count the instance down before leaving, so the liveness count stays accurate.
                await attempt.DisposeAsync().ConfigureAwait(false);
                Interlocked.Decrement(ref _liveInstances);
                // Break, not continue: cancellation means shutdown, so the loop goes straight to
                // waiting for the clients it has already started.
                break;
            }
            catch (IOException)
            {
                // An IOException here leaves this instance unusable, for example when a client
                // connected and went away before the wait completed. The instance is discarded and
                // a fresh one is created on the next pass.
                await attempt.DisposeAsync().ConfigureAwait(false);
                Interlocked.Decrement(ref _liveInstances);
                // continue recomputes claimExclusive; if this was the only instance, the count is
                // back to zero and the next creation is again a first-instance claim.
                continue;
            }
            // Not awaited: HandleClientAsync runs until its first real wait and then returns a
            // task, so the loop moves on to the next instance while this client is served.
            // Ownership of the instance passes to that task, which disposes it and counts it down.
            clients.Add(HandleClientAsync(attempt, ct));
            // Pruning after each add keeps the list as long as the number of clients still
            // running, not the number ever served.
            clients.RemoveAll(t => t.IsCompleted);
        }
        // Reached after the loop exits through cancellation. Every client task holds the same
        // token, so each ends its read and disposes its instance. Their exceptions are discarded
        // here so that shutdown completes.
        try { await Task.WhenAll(clients).ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Serves one connected instance until the client closes, a read or write fails, the identity
    /// check refuses, or the token is cancelled. Requests on one connection are handled strictly in
    /// sequence: each response is written before the next message is read, so responses come back
    /// in request order.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // The caller's identity is taken once, after the connection's first message (Windows can
        // impersonate a pipe client only once a message has been read), and is reused for every
        // request on it. Off Windows it is the socket peer's credentials.
        AuthenticatedCallerContext? caller = null;
        try
        {
            // IsConnected is checked on each pass, so a client that has gone away ends the loop
            // even without a read error.
            while (!ct.IsCancellationRequested && server.IsConnected)
            {
                string? raw;
                // A read cancelled by shutdown, a broken stream, or a frame that IpcFraming
                // rejects with InvalidDataException all end this connection quietly. The finally
                // block still disposes the instance.
                try { raw = await IpcFraming.ReadMessageAsync(server, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (IOException) { break; }
                catch (InvalidDataException) { break; }
                // A null message is treated as the client closing the connection cleanly.
                if (raw is null) break;
                // The identity is captured on the first message and reused for the rest of the
                // connection, so a later request cannot change the identity attached to it.
                // Because the test is on caller itself, a null result would be retried on the next
                // message.
                if (caller is null)
                    caller = OperatingSystem.IsWindows() ? WindowsPipeCallerIdentity.Capture(server) : UnixPeerCallerIdentity.Capture(server);
                // Identity boundary: commands must run as the service identity. If the connection thread is not
                // running as the service, refuse the request and close the connection before any dispatch.
                if (!ServiceExecutionIdentityGuard.IsRunningAsService())
                {
                    // Runs for every request, not once per connection, after identity capture but
                    // before the request is parsed. On failure the client gets a single refusal
                    // response and the connection is closed.
                    _log.Error(
                        "[Ipc] SECURITY: connection thread is not the service identity before dispatch; refusing and closing the connection (identity-boundary guard).", null);
                    try
                    {
                        // A best-effort refusal: a write failure is ignored because the break that
                        // follows closes the connection either way.
                        await IpcFraming.WriteMessageAsync(server, IpcJson.Serialize(new IpcResponse(
                            false, "Request refused (identity boundary).")), ct).ConfigureAwait(false);
                    }
                    catch { /* connection is closing either way */ }
                    break;
                }
                // DispatchAsync catches the exceptions of parsing, the gate and the handlers and
                // turns them into failure responses. A bad request therefore does not end the
                // connection; only I/O and framing problems do.
                var response = await DispatchAsync(raw, caller, ct).ConfigureAwait(false);
                // An IOException while writing, such as a client that left before reading its
                // answer, reaches the outer catch and ends the connection.
                await IpcFraming.WriteMessageAsync(server, IpcJson.Serialize(response), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (IOException) { }
        catch (InvalidDataException) { }
        finally
        {
            // Dispose errors are ignored so that the decrement below always runs. The accept loop
            // relies on the count reaching zero to make its next creation a first-instance claim
            // again.
            try { await server.DisposeAsync().ConfigureAwait(false); } catch { }
            // Count the instance down only after it is gone.
            Interlocked.Decrement(ref _liveInstances);
        }
    }

    /// <summary>
    /// Sends one request through the enforcement gate, then to its handler, then records the
    /// outcome with the gate. The order matters: a rejected request never reaches a handler, a
    /// password-authorized one is reconfirmed immediately before its handler runs, and its result
    /// is recorded only after the handler has returned.
    /// </summary>
    private async Task<IpcResponse> DispatchAsync(string raw, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        IpcRequest? request;
        // Any parse exception, whatever its type, becomes the same generic message, so no parser
        // detail about the raw text is echoed to the client.
        try { request = IpcJson.Deserialize<IpcRequest>(raw); }
        catch (Exception) { return new IpcResponse(false, "Malformed request."); }
        // A body that deserializes to null gets the same answer as text that cannot be parsed.
        if (request is null) return new IpcResponse(false, "Malformed request.");

        // Stays null when no gate is configured; the outcome-recording step below tests it
        // together with _enforcementGate.
        GateDecision? decision = null;
        if (_enforcementGate is not null)
        {
            try
            {
                // Receives the caller captured when the connection began, along with the request.
                // The decision returned says whether the request is rejected and which requirement
                // goes with a rejection. For a password-authorized change it also carries the
                // operation, target hash and correlation id used in the steps below.
                decision = await _enforcementGate.EvaluateAsync(request, caller, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Fail closed: an error in the enforcement gate declines the request rather than letting a protected
                // change through unchecked.
                return new IpcResponse(false, "Authorization check failed.");
            }

            // A rejection returns without calling any handler or recording an outcome. The gate's
            // message is passed through unchanged, and the requirement, when present, travels
            // serialized as the response's third argument so the client receives it with the
            // refusal.
            if (decision.Rejected)
            {
                return new IpcResponse(false, decision.Message,
                    decision.Requirement is null ? null : IpcJson.Serialize(decision.Requirement));
            }

            // A password-authorized change is re-checked against the live request before the handler runs; a change
            // that no longer matches what was authorized is recorded as failed and declined.
            if (decision.WasProtectedAuthorized)
            {
                bool effectOk;
                try
                {
                    // Gets the operation and target hash that were authorized and checks them
                    // against the live request. An exception counts the same as a mismatch,
                    // keeping this step fail-closed like the evaluation above.
                    effectOk = await _enforcementGate.ReconfirmAsync(
                        request, decision.Operation!, decision.TargetHash, ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    effectOk = false;
                }

                // A mismatch is recorded as a failed execution under the decision's correlation id
                // before the client is answered, so the audit holds the authorized attempt that
                // did not run. A recording failure does not change the answer.
                if (!effectOk)
                {
                    try
                    {
                        await _enforcementGate.RecordExecutionAsync(
                            decision.CorrelationId!, decision.Operation!, false, caller, ct).ConfigureAwait(false);
                    }
                    catch { /* best-effort outcome record */ }

                    // The handler is not called on this path, so nothing the authorization covered
                    // is changed.
                    return new IpcResponse(false, "The protected change no longer matches what was authorized. Enter the password again to continue.");
                }
            }
        }

        // Reached for every parsed request when no gate is configured, and for every non-rejected,
        // reconfirmed request when one is.
        var response = await DispatchToHandlerAsync(request, caller, ct).ConfigureAwait(false);

        // Record the outcome of a password-authorized change. A rejected request never reached the handler, so there
        // is no outcome to record for it.
        if (_enforcementGate is not null && decision is not null && decision.WasProtectedAuthorized)
        {
            try
            {
                // The recorded outcome is the response's Success flag. DispatchToHandlerAsync
                // turns handler exceptions into Success false, so a throwing handler is recorded
                // as a failure; the handler's own result payload is not inspected here.
                await _enforcementGate.RecordExecutionAsync(
                    decision.CorrelationId!, decision.Operation!, response.Success, caller, ct).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort audit: never fail a response over it.
            }
        }

        return response;
    }

    /// <summary>
    /// Maps each command to one call on its handler. Nearly every case has one shape: return a
    /// fixed failure response if the handler is absent, deserialize PayloadJson into the command's
    /// request type, await the handler, and return Success true with the serialized result as
    /// payload. Exceptions from deserialization or the handler land in the final catch, which turns
    /// them into a failure response.
    /// </summary>
    private async Task<IpcResponse> DispatchToHandlerAsync(IpcRequest request, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        try
        {
            // An IpcCommand value with no case here is answered by the default branch rather than
            // throwing.
            switch (request.Command)
            {
                // The five scan commands use the required _handler, so they have no availability
                // check and can only fail through the catch below.
                case IpcCommand.StartScan:
                {
                    // The ! only tells the compiler the value is non-null; it adds no runtime
                    // check, so whatever the deserializer produces is passed to the handler as is.
                    var req = IpcJson.Deserialize<StartScanRequest>(request.PayloadJson)!;
                    var result = await _handler.StartScanAsync(req, ct).ConfigureAwait(false);
                    // Success true states only that the handler returned. Any outcome the handler
                    // reports lives inside the serialized result for the client to read.
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CancelScan:
                {
                    var req = IpcJson.Deserialize<CancelScanRequest>(request.PayloadJson)!;
                    var result = await _handler.CancelScanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.PauseScan:
                {
                    var req = IpcJson.Deserialize<PauseScanRequest>(request.PayloadJson)!;
                    var result = await _handler.PauseScanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ResumeScan:
                {
                    var req = IpcJson.Deserialize<ResumeScanRequest>(request.PayloadJson)!;
                    var result = await _handler.ResumeScanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetScanStatus:
                {
                    var req = IpcJson.Deserialize<GetScanStatusRequest>(request.PayloadJson)!;
                    var result = await _handler.GetScanStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // All five quarantine commands share QuarantineUnavailable, so the client sees the
                // same text whichever quarantine command it sent.
                case IpcCommand.ListQuarantine:
                {
                    if (_quarantineHandler is null) return QuarantineUnavailable();
                    var req = IpcJson.Deserialize<ListQuarantineRequest>(request.PayloadJson)!;
                    var result = await _quarantineHandler.ListAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetQuarantineItem:
                {
                    if (_quarantineHandler is null) return QuarantineUnavailable();
                    var req = IpcJson.Deserialize<GetQuarantineItemRequest>(request.PayloadJson)!;
                    var result = await _quarantineHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The only case with more than one handler call: an optional lookup before the
                // restore, the restore itself, and optional exclusions afterwards. The response
                // carries only the restore result; the results of the exclusion calls are not
                // returned.
                case IpcCommand.RestoreQuarantine:
                {
                    if (_quarantineHandler is null) return QuarantineUnavailable();
                    var payload = IpcJson.Deserialize<RestoreQuarantineRequest>(request.PayloadJson)!;
                    // Resolve the item BEFORE restoring: restore removes the quarantine record, so its path/hash are
                    // only reachable beforehand.
                    var item = payload.AddExclusion
                        ? (await _quarantineHandler.GetAsync(new GetQuarantineItemRequest(payload.Id), ct).ConfigureAwait(false)).Item
                        : null;
                    // The restore runs whether or not the lookup found an item; a missing item
                    // only prevents the exclusions.
                    var result = await _quarantineHandler.RestoreAsync(payload, ct).ConfigureAwait(false);
                    // "Restore and don't detect again": add the requested exclusions only after a restore that
                    // actually succeeded.
                    if (payload.AddExclusion && result.Result.Success && item is not null && _exclusionHandler is not null)
                    {
                        // Example: scope PathAndHash adds a path exclusion here and a hash
                        // exclusion below, PathOnly adds only this one, and HashOnly goes straight
                        // to the hash step.
                        if (payload.ExclusionScope is ExclusionScope.PathOnly or ExclusionScope.PathAndHash)
                        {
                            // Uses OriginalPath from the record read before the restore, tagged as
                            // user-accepted with a fixed note.
                            await _exclusionHandler.AddAsync(new AddExclusionRequest(
                                ExclusionKind.Path, item.OriginalPath, ExclusionReason.UserAccepted,
                                "restored from quarantine"), ct).ConfigureAwait(false);
                        }
                        // The is-pattern binds first and && applies afterwards, so this reads as
                        // (HashOnly or PathAndHash) and a non-empty hash. Example: PathAndHash
                        // with an empty Sha256 gets only the path exclusion above.
                        if (payload.ExclusionScope is ExclusionScope.HashOnly or ExclusionScope.PathAndHash
                            && !string.IsNullOrEmpty(item.Sha256))
                        {
                            await _exclusionHandler.AddAsync(new AddExclusionRequest(
                                ExclusionKind.Sha256, item.Sha256!, ExclusionReason.UserAccepted,
                                "restored from quarantine"), ct).ConfigureAwait(false);
                        }
                    }
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The exclusion commands answer ExclusionsUnavailable when no handler is
                // configured, unlike the restore path above, which skips its exclusions silently.
                case IpcCommand.ListExclusions:
                {
                    if (_exclusionHandler is null) return ExclusionsUnavailable();
                    var req = IpcJson.Deserialize<ListExclusionsRequest>(request.PayloadJson)!;
                    var result = await _exclusionHandler.ListAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AddExclusion:
                {
                    if (_exclusionHandler is null) return ExclusionsUnavailable();
                    var req = IpcJson.Deserialize<AddExclusionRequest>(request.PayloadJson)!;
                    var result = await _exclusionHandler.AddAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RemoveExclusion:
                {
                    if (_exclusionHandler is null) return ExclusionsUnavailable();
                    var req = IpcJson.Deserialize<RemoveExclusionRequest>(request.PayloadJson)!;
                    var result = await _exclusionHandler.RemoveAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // DeleteQuarantine and QuarantineNow come after the exclusion cases but use the
                // quarantine handler and its shared message.
                case IpcCommand.DeleteQuarantine:
                {
                    if (_quarantineHandler is null) return QuarantineUnavailable();
                    var req = IpcJson.Deserialize<DeleteQuarantineRequest>(request.PayloadJson)!;
                    var result = await _quarantineHandler.DeleteAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.QuarantineNow:
                {
                    if (_quarantineHandler is null) return QuarantineUnavailable();
                    var req = IpcJson.Deserialize<QuarantineNowRequest>(request.PayloadJson)!;
                    var result = await _quarantineHandler.QuarantineNowAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Licensing information uses an inline message instead of a shared helper, as
                // GetRealtimeStatus and GetScanHistory do further down.
                case IpcCommand.GetLicenseInfo:
                {
                    if (_licenseHandler is null) return new IpcResponse(false, "Licensing is not available on this service instance.");
                    var req = IpcJson.Deserialize<GetLicenseInfoRequest>(request.PayloadJson)!;
                    var result = await _licenseHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The activation commands share _licenseActivationHandler and
                // ActivationUnavailable. That handler is separate from _licenseHandler, so license
                // information can be available while activation is not, or the other way round.
                case IpcCommand.GetActivationStatus:
                {
                    if (_licenseActivationHandler is null) return ActivationUnavailable();
                    var req = IpcJson.Deserialize<GetActivationStatusRequest>(request.PayloadJson)!;
                    var result = await _licenseActivationHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GenerateOfflineActivationRequest:
                {
                    if (_licenseActivationHandler is null) return ActivationUnavailable();
                    var req = IpcJson.Deserialize<GenerateOfflineActivationRequestRequest>(request.PayloadJson)!;
                    var result = await _licenseActivationHandler.GenerateOfflineRequestAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ImportActivationCertificate:
                {
                    if (_licenseActivationHandler is null) return ActivationUnavailable();
                    var req = IpcJson.Deserialize<ImportActivationCertificateRequest>(request.PayloadJson)!;
                    var result = await _licenseActivationHandler.ImportCertificateAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GenerateDeactivationRequest:
                {
                    if (_licenseActivationHandler is null) return ActivationUnavailable();
                    var req = IpcJson.Deserialize<GenerateDeactivationRequestRequest>(request.PayloadJson)!;
                    var result = await _licenseActivationHandler.GenerateDeactivationRequestAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.Deactivate:
                {
                    if (_licenseActivationHandler is null) return ActivationUnavailable();
                    var req = IpcJson.Deserialize<DeactivateRequest>(request.PayloadJson)!;
                    var result = await _licenseActivationHandler.DeactivateAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AcknowledgeTrialNotice:
                {
                    // The trial-notice capability is found by a type test on the activation
                    // handler instead of a field of its own. A null handler and one that does not
                    // implement ITrialNoticeCommandHandler both get ActivationUnavailable.
                    if (_licenseActivationHandler is not LanteLin.Core.Trial.ITrialNoticeCommandHandler trialNoticeHandler)
                        return ActivationUnavailable();
                    var req = IpcJson.Deserialize<AcknowledgeTrialNoticeRequest>(request.PayloadJson)!;
                    var result = await trialNoticeHandler.AcknowledgeTrialNoticeAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ActivateOnline:
                {
                    if (_licenseActivationHandler is null) return ActivationUnavailable();
                    var req = IpcJson.Deserialize<ActivateOnlineRequest>(request.PayloadJson)!;
                    var result = await _licenseActivationHandler.ActivateOnlineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // All six update commands share _updateHandler. ReportUserActivity also goes
                // there, so without an update handler it too reports that updates are unavailable.
                case IpcCommand.GetUpdateStatus:
                {
                    if (_updateHandler is null) return UpdateUnavailable();
                    var req = IpcJson.Deserialize<GetUpdateStatusRequest>(request.PayloadJson)!;
                    var result = await _updateHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CheckForUpdates:
                {
                    if (_updateHandler is null) return UpdateUnavailable();
                    var req = IpcJson.Deserialize<CheckForUpdatesRequest>(request.PayloadJson)!;
                    var result = await _updateHandler.CheckAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.InstallUpdate:
                {
                    if (_updateHandler is null) return UpdateUnavailable();
                    var req = IpcJson.Deserialize<InstallUpdateRequest>(request.PayloadJson)!;
                    var result = await _updateHandler.InstallAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ApproveUpdate:
                {
                    if (_updateHandler is null) return UpdateUnavailable();
                    var req = IpcJson.Deserialize<ApproveUpdateRequest>(request.PayloadJson)!;
                    var result = await _updateHandler.ApproveAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetUpdateChannel:
                {
                    if (_updateHandler is null) return UpdateUnavailable();
                    var req = IpcJson.Deserialize<SetUpdateChannelRequest>(request.PayloadJson)!;
                    var result = await _updateHandler.SetChannelAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ReportUserActivity:
                {
                    if (_updateHandler is null) return UpdateUnavailable();
                    var req = IpcJson.Deserialize<ReportUserActivityRequest>(request.PayloadJson)!;
                    var result = await _updateHandler.ReportUserActivityAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Real-time status uses an inline message rather than a helper.
                case IpcCommand.GetRealtimeStatus:
                {
                    if (_realtimeStatusHandler is null) return new IpcResponse(false, "Real-time status is not available on this service instance.");
                    var req = IpcJson.Deserialize<GetRealtimeStatusRequest>(request.PayloadJson)!;
                    var result = await _realtimeStatusHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The five settings commands reach this point only after DispatchAsync's gate
                // steps, as every command does; this method makes no authorization decision of its
                // own.
                case IpcCommand.GetSettings:
                {
                    if (_settingsHandler is null) return SettingsUnavailable();
                    var req = IpcJson.Deserialize<GetSettingsRequest>(request.PayloadJson)!;
                    var result = await _settingsHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SaveSettings:
                {
                    if (_settingsHandler is null) return SettingsUnavailable();
                    var req = IpcJson.Deserialize<SaveSettingsRequest>(request.PayloadJson)!;
                    var result = await _settingsHandler.SaveAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ResetSettings:
                {
                    if (_settingsHandler is null) return SettingsUnavailable();
                    var req = IpcJson.Deserialize<ResetSettingsRequest>(request.PayloadJson)!;
                    var result = await _settingsHandler.ResetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ExportSettings:
                {
                    if (_settingsHandler is null) return SettingsUnavailable();
                    var req = IpcJson.Deserialize<ExportSettingsRequest>(request.PayloadJson)!;
                    var result = await _settingsHandler.ExportAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ImportSettings:
                {
                    if (_settingsHandler is null) return SettingsUnavailable();
                    var req = IpcJson.Deserialize<ImportSettingsRequest>(request.PayloadJson)!;
                    var result = await _settingsHandler.ImportAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The status query has its own request type, while start, stop and restart share
                // ServiceControlRequest and differ only in the handler method called.
                case IpcCommand.GetServiceStatus:
                {
                    if (_serviceControlHandler is null) return ServiceControlUnavailable();
                    var req = IpcJson.Deserialize<GetServiceStatusRequest>(request.PayloadJson)!;
                    var result = await _serviceControlHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.StartService:
                {
                    if (_serviceControlHandler is null) return ServiceControlUnavailable();
                    var req = IpcJson.Deserialize<ServiceControlRequest>(request.PayloadJson)!;
                    var result = await _serviceControlHandler.StartAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.StopService:
                {
                    if (_serviceControlHandler is null) return ServiceControlUnavailable();
                    var req = IpcJson.Deserialize<ServiceControlRequest>(request.PayloadJson)!;
                    var result = await _serviceControlHandler.StopAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RestartService:
                {
                    if (_serviceControlHandler is null) return ServiceControlUnavailable();
                    var req = IpcJson.Deserialize<ServiceControlRequest>(request.PayloadJson)!;
                    var result = await _serviceControlHandler.RestartAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Running an assessment and reading the last report share the vulnerability
                // handler and its message.
                case IpcCommand.RunVulnerabilityAssessment:
                {
                    if (_vulnAssessmentHandler is null) return VulnAssessmentUnavailable();
                    var req = IpcJson.Deserialize<RunVulnerabilityAssessmentRequest>(request.PayloadJson)!;
                    var result = await _vulnAssessmentHandler.RunAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetLastVulnerabilityReport:
                {
                    if (_vulnAssessmentHandler is null) return VulnAssessmentUnavailable();
                    var req = IpcJson.Deserialize<GetLastVulnerabilityReportRequest>(request.PayloadJson)!;
                    var result = await _vulnAssessmentHandler.GetLastAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The six startup commands, from status through reputation, share _startupHandler
                // and StartupUnavailable.
                case IpcCommand.GetStartupProtectionStatus:
                {
                    if (_startupHandler is null) return StartupUnavailable();
                    var req = IpcJson.Deserialize<GetStartupProtectionStatusRequest>(request.PayloadJson)!;
                    var result = await _startupHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RescanStartup:
                {
                    if (_startupHandler is null) return StartupUnavailable();
                    var req = IpcJson.Deserialize<RescanStartupRequest>(request.PayloadJson)!;
                    var result = await _startupHandler.RescanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AcceptStartupBaseline:
                {
                    if (_startupHandler is null) return StartupUnavailable();
                    var req = IpcJson.Deserialize<AcceptStartupBaselineRequest>(request.PayloadJson)!;
                    var result = await _startupHandler.AcceptBaselineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ResetStartupBaseline:
                {
                    if (_startupHandler is null) return StartupUnavailable();
                    var req = IpcJson.Deserialize<ResetStartupBaselineRequest>(request.PayloadJson)!;
                    var result = await _startupHandler.ResetBaselineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetStartupBaselineAudit:
                {
                    if (_startupHandler is null) return StartupUnavailable();
                    var req = IpcJson.Deserialize<GetStartupBaselineAuditRequest>(request.PayloadJson)!;
                    var result = await _startupHandler.GetAuditAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetStartupReputation:
                {
                    if (_startupHandler is null) return StartupUnavailable();
                    var req = IpcJson.Deserialize<GetStartupReputationRequest>(request.PayloadJson)!;
                    var result = await _startupHandler.GetReputationAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Status and rescan use _tamperHandler, while the three self-defense hardening
                // cases below use _tamperHardeningHandler. All five report absence with the same
                // TamperUnavailable text, so the message does not tell the client which handler is
                // missing.
                case IpcCommand.GetTamperStatus:
                {
                    if (_tamperHandler is null) return TamperUnavailable();
                    var req = IpcJson.Deserialize<GetTamperStatusRequest>(request.PayloadJson)!;
                    var result = await _tamperHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RescanTamper:
                {
                    if (_tamperHandler is null) return TamperUnavailable();
                    var req = IpcJson.Deserialize<RescanTamperRequest>(request.PayloadJson)!;
                    var result = await _tamperHandler.RescanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ApplySelfDefenseHardening:
                {
                    if (_tamperHardeningHandler is null) return TamperUnavailable();
                    var req = IpcJson.Deserialize<ApplySelfDefenseHardeningRequest>(request.PayloadJson)!;
                    var result = await _tamperHardeningHandler.ApplyAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RelaxSelfDefenseHardening:
                {
                    if (_tamperHardeningHandler is null) return TamperUnavailable();
                    var req = IpcJson.Deserialize<RelaxSelfDefenseHardeningRequest>(request.PayloadJson)!;
                    var result = await _tamperHardeningHandler.RelaxAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetSelfDefenseHardeningStatus:
                {
                    if (_tamperHardeningHandler is null) return TamperUnavailable();
                    var req = IpcJson.Deserialize<GetSelfDefenseHardeningStatusRequest>(request.PayloadJson)!;
                    var result = await _tamperHardeningHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Both Wi-Fi commands share _wifiHandler and WifiUnavailable.
                case IpcCommand.GetWifiStatus:
                {
                    if (_wifiHandler is null) return WifiUnavailable();
                    var req = IpcJson.Deserialize<GetWifiStatusRequest>(request.PayloadJson)!;
                    var result = await _wifiHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RescanWifi:
                {
                    if (_wifiHandler is null) return WifiUnavailable();
                    var req = IpcJson.Deserialize<RescanWifiRequest>(request.PayloadJson)!;
                    var result = await _wifiHandler.RescanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Served by _webProtectionHandler, separate from the seven commands below that use
                // _webProtectionHandler2, though both answer absence with
                // WebProtectionUnavailable.
                case IpcCommand.CheckUrl:
                {
                    if (_webProtectionHandler is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<CheckUrlRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler.CheckAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Status, refresh, audit and remediation use _firewallHandler, while
                // GetFirewallRules uses _firewallRuleHandler; either being null yields the same
                // FirewallUnavailable text.
                case IpcCommand.GetFirewallStatus:
                {
                    if (_firewallHandler is null) return FirewallUnavailable();
                    var req = IpcJson.Deserialize<GetFirewallStatusRequest>(request.PayloadJson)!;
                    var result = await _firewallHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RefreshFirewallStatus:
                {
                    if (_firewallHandler is null) return FirewallUnavailable();
                    var req = IpcJson.Deserialize<RefreshFirewallStatusRequest>(request.PayloadJson)!;
                    var result = await _firewallHandler.RefreshAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetFirewallRules:
                {
                    if (_firewallRuleHandler is null) return FirewallUnavailable();
                    var req = IpcJson.Deserialize<GetFirewallRulesRequest>(request.PayloadJson)!;
                    var result = await _firewallRuleHandler.GetRulesAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetFirewallAudit:
                {
                    if (_firewallHandler is null) return FirewallUnavailable();
                    var req = IpcJson.Deserialize<GetFirewallAuditRequest>(request.PayloadJson)!;
                    var result = await _firewallHandler.GetAuditAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ApplyFirewallRemediation:
                {
                    if (_firewallHandler is null) return FirewallUnavailable();
                    // The payload type for remediation is FirewallRemediationRequestDto, so
                    // clients must serialize that type for this command.
                    var req = IpcJson.Deserialize<FirewallRemediationRequestDto>(request.PayloadJson)!;
                    var result = await _firewallHandler.ApplyRemediationAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Both patch commands share _patchHandler and PatchUnavailable.
                case IpcCommand.GetPatchStatus:
                {
                    if (_patchHandler is null) return PatchUnavailable();
                    var req = IpcJson.Deserialize<GetPatchStatusRequest>(request.PayloadJson)!;
                    var result = await _patchHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RescanPatches:
                {
                    if (_patchHandler is null) return PatchUnavailable();
                    var req = IpcJson.Deserialize<RescanPatchesRequest>(request.PayloadJson)!;
                    var result = await _patchHandler.RescanAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // A single read-only command on the watchdog history handler.
                case IpcCommand.GetWatchdogHistory:
                {
                    if (_watchdogHistoryHandler is null) return WatchdogUnavailable();
                    var req = IpcJson.Deserialize<GetWatchdogHistoryRequest>(request.PayloadJson)!;
                    var result = await _watchdogHistoryHandler.GetHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Seven commands, from GetWebAllowlist through ExtensionHeartbeat, share
                // _webProtectionHandler2.
                case IpcCommand.GetWebAllowlist:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<GetWebAllowlistRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.GetAllowlistAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AddWebAllowlist:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<AddWebAllowlistRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.AddAllowlistAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RemoveWebAllowlist:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<RemoveWebAllowlistRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.RemoveAllowlistAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetWebProtectionHistory:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<GetWebProtectionHistoryRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.GetHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RecordWebOverride:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<RecordWebOverrideRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.RecordOverrideAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetWebProtectionHealth:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<GetWebProtectionHealthRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.GetHealthAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ExtensionHeartbeat:
                {
                    if (_webProtectionHandler2 is null) return WebProtectionUnavailable();
                    var req = IpcJson.Deserialize<ExtensionHeartbeatRequest>(request.PayloadJson)!;
                    var result = await _webProtectionHandler2.HeartbeatAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four data protection commands, shredding and the two sensitive-data scans,
                // share _dataProtectionHandler.
                case IpcCommand.ShredFile:
                {
                    if (_dataProtectionHandler is null) return DataProtectionUnavailable();
                    var req = IpcJson.Deserialize<ShredFileRequest>(request.PayloadJson)!;
                    var result = await _dataProtectionHandler.ShredAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetShredHistory:
                {
                    if (_dataProtectionHandler is null) return DataProtectionUnavailable();
                    var req = IpcJson.Deserialize<GetShredHistoryRequest>(request.PayloadJson)!;
                    var result = await _dataProtectionHandler.GetShredHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ScanSensitiveFiles:
                {
                    if (_dataProtectionHandler is null) return DataProtectionUnavailable();
                    var req = IpcJson.Deserialize<ScanSensitiveFilesRequest>(request.PayloadJson)!;
                    var result = await _dataProtectionHandler.ScanSensitiveAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ScanPii:
                {
                    if (_dataProtectionHandler is null) return DataProtectionUnavailable();
                    var req = IpcJson.Deserialize<ScanPiiRequest>(request.PayloadJson)!;
                    var result = await _dataProtectionHandler.ScanPiiAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four system security queries share _systemSecurityHandler and
                // SystemSecurityUnavailable.
                case IpcCommand.GetSystemInfo:
                {
                    if (_systemSecurityHandler is null) return SystemSecurityUnavailable();
                    var req = IpcJson.Deserialize<GetSystemInfoRequest>(request.PayloadJson)!;
                    var result = await _systemSecurityHandler.GetSystemInfoAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetSecurityPosture:
                {
                    if (_systemSecurityHandler is null) return SystemSecurityUnavailable();
                    var req = IpcJson.Deserialize<GetSecurityPostureRequest>(request.PayloadJson)!;
                    var result = await _systemSecurityHandler.GetSecurityPostureAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetStartupPrograms:
                {
                    if (_systemSecurityHandler is null) return SystemSecurityUnavailable();
                    var req = IpcJson.Deserialize<GetStartupProgramsRequest>(request.PayloadJson)!;
                    var result = await _systemSecurityHandler.GetStartupProgramsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetServiceAudit:
                {
                    if (_systemSecurityHandler is null) return SystemSecurityUnavailable();
                    var req = IpcJson.Deserialize<GetServiceAuditRequest>(request.PayloadJson)!;
                    var result = await _systemSecurityHandler.GetServiceAuditAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Create, restore, list and health all go to _backupHandler.
                case IpcCommand.CreateBackup:
                {
                    if (_backupHandler is null) return BackupUnavailable();
                    var req = IpcJson.Deserialize<CreateBackupRequest>(request.PayloadJson)!;
                    var result = await _backupHandler.CreateBackupAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RestoreBackup:
                {
                    if (_backupHandler is null) return BackupUnavailable();
                    var req = IpcJson.Deserialize<RestoreBackupRequest>(request.PayloadJson)!;
                    var result = await _backupHandler.RestoreBackupAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ListBackups:
                {
                    if (_backupHandler is null) return BackupUnavailable();
                    var req = IpcJson.Deserialize<ListBackupsRequest>(request.PayloadJson)!;
                    var result = await _backupHandler.ListBackupsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetBackupHealth:
                {
                    if (_backupHandler is null) return BackupUnavailable();
                    var req = IpcJson.Deserialize<GetBackupHealthRequest>(request.PayloadJson)!;
                    var result = await _backupHandler.GetBackupHealthAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // A single query on the device health handler.
                case IpcCommand.GetDeviceHealth:
                {
                    if (_deviceHealthHandler is null) return DeviceHealthUnavailable();
                    var req = IpcJson.Deserialize<GetDeviceHealthRequest>(request.PayloadJson)!;
                    var result = await _deviceHealthHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four USB commands, including policy set and get, share _usbHandler.
                case IpcCommand.GetUsbInventory:
                {
                    if (_usbHandler is null) return UsbUnavailable();
                    var req = IpcJson.Deserialize<GetUsbInventoryRequest>(request.PayloadJson)!;
                    var result = await _usbHandler.GetInventoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetUsbPolicy:
                {
                    if (_usbHandler is null) return UsbUnavailable();
                    var req = IpcJson.Deserialize<GetUsbPolicyRequest>(request.PayloadJson)!;
                    var result = await _usbHandler.GetPolicyAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetUsbPolicy:
                {
                    if (_usbHandler is null) return UsbUnavailable();
                    var req = IpcJson.Deserialize<SetUsbPolicyRequest>(request.PayloadJson)!;
                    var result = await _usbHandler.SetPolicyAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetUsbAudit:
                {
                    if (_usbHandler is null) return UsbUnavailable();
                    var req = IpcJson.Deserialize<GetUsbAuditRequest>(request.PayloadJson)!;
                    var result = await _usbHandler.GetAuditAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Reporting uses _reportHandler; report packs further down use the separate
                // _reportPackHandler with their own message.
                case IpcCommand.GenerateReport:
                {
                    if (_reportHandler is null) return ReportUnavailable();
                    var req = IpcJson.Deserialize<GenerateReportRequest>(request.PayloadJson)!;
                    var result = await _reportHandler.GenerateAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetReportSchedule:
                {
                    if (_reportHandler is null) return ReportUnavailable();
                    var req = IpcJson.Deserialize<GetReportScheduleRequest>(request.PayloadJson)!;
                    var result = await _reportHandler.GetScheduleAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetReportSchedule:
                {
                    if (_reportHandler is null) return ReportUnavailable();
                    var req = IpcJson.Deserialize<SetReportScheduleRequest>(request.PayloadJson)!;
                    var result = await _reportHandler.SetScheduleAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetReportHistory:
                {
                    if (_reportHandler is null) return ReportUnavailable();
                    var req = IpcJson.Deserialize<GetReportHistoryRequest>(request.PayloadJson)!;
                    var result = await _reportHandler.GetHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Both ClamAV commands share _clamAvStatusHandler and ClamAvStatusUnavailable.
                case IpcCommand.GetClamAvStatus:
                {
                    if (_clamAvStatusHandler is null) return ClamAvStatusUnavailable();
                    var req = IpcJson.Deserialize<GetClamAvStatusRequest>(request.PayloadJson)!;
                    var result = await _clamAvStatusHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.UpdateClamAvDefinitions:
                {
                    if (_clamAvStatusHandler is null) return ClamAvStatusUnavailable();
                    var req = IpcJson.Deserialize<UpdateClamAvDefinitionsRequest>(request.PayloadJson)!;
                    var result = await _clamAvStatusHandler.UpdateDefinitionsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The only case that deserializes no payload: the handler gets just the caller and
                // the token, so any PayloadJson sent with this command is ignored.
                case IpcCommand.GetAuthorizationStatus:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var result = await _authorizationHandler.GetStatusAsync(caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // From here through AdminResetAuthorization, the handler receives the caller
                // captured when the connection began as well as the deserialized request.
                case IpcCommand.ConfigureAuthorizationPassword:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var req = IpcJson.Deserialize<ConfigureAuthorizationPasswordRequest>(request.PayloadJson)!;
                    var result = await _authorizationHandler.ConfigureAsync(req, caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ChangeAuthorizationPassword:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var req = IpcJson.Deserialize<ChangeAuthorizationPasswordRequest>(request.PayloadJson)!;
                    var result = await _authorizationHandler.ChangeAsync(req, caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RemoveAuthorizationPassword:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var req = IpcJson.Deserialize<RemoveAuthorizationPasswordRequest>(request.PayloadJson)!;
                    var result = await _authorizationHandler.RemoveAsync(req, caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AuthorizeOperation:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var req = IpcJson.Deserialize<AuthorizeOperationRequest>(request.PayloadJson)!;
                    var result = await _authorizationHandler.AuthorizeAsync(req, caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AuthorizeRequirement:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var req = IpcJson.Deserialize<AuthorizeRequirementRequest>(request.PayloadJson)!;
                    var result = await _authorizationHandler.AuthorizeRequirementAsync(req, caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AdminResetAuthorization:
                {
                    if (_authorizationHandler is null) return AuthorizationUnavailable();
                    var req = IpcJson.Deserialize<AdminResetAuthorizationRequest>(request.PayloadJson)!;
                    var result = await _authorizationHandler.AdminResetAsync(req, caller, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The three utility commands share _securityUtilityHandler and
                // SecurityUtilitiesUnavailable.
                case IpcCommand.HashFile:
                {
                    if (_securityUtilityHandler is null) return SecurityUtilitiesUnavailable();
                    var req = IpcJson.Deserialize<HashFileRequest>(request.PayloadJson)!;
                    var result = await _securityUtilityHandler.HashAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.VerifyFileSignature:
                {
                    if (_securityUtilityHandler is null) return SecurityUtilitiesUnavailable();
                    var req = IpcJson.Deserialize<VerifyFileSignatureRequest>(request.PayloadJson)!;
                    var result = await _securityUtilityHandler.VerifySignatureAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.InspectCertificate:
                {
                    if (_securityUtilityHandler is null) return SecurityUtilitiesUnavailable();
                    var req = IpcJson.Deserialize<InspectCertificateRequest>(request.PayloadJson)!;
                    var result = await _securityUtilityHandler.InspectCertificateAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four inventory and software-baseline commands share _appInventoryHandler;
                // the security baseline below has its own handler.
                case IpcCommand.GetSoftwareInventory:
                {
                    if (_appInventoryHandler is null) return AppInventoryUnavailable();
                    var req = IpcJson.Deserialize<GetSoftwareInventoryRequest>(request.PayloadJson)!;
                    var result = await _appInventoryHandler.GetInventoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetSoftwareChanges:
                {
                    if (_appInventoryHandler is null) return AppInventoryUnavailable();
                    var req = IpcJson.Deserialize<GetSoftwareChangesRequest>(request.PayloadJson)!;
                    var result = await _appInventoryHandler.GetChangesAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.AcceptSoftwareBaseline:
                {
                    if (_appInventoryHandler is null) return AppInventoryUnavailable();
                    var req = IpcJson.Deserialize<AcceptSoftwareBaselineRequest>(request.PayloadJson)!;
                    var result = await _appInventoryHandler.AcceptBaselineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ResetSoftwareBaseline:
                {
                    if (_appInventoryHandler is null) return AppInventoryUnavailable();
                    var req = IpcJson.Deserialize<ResetSoftwareBaselineRequest>(request.PayloadJson)!;
                    var result = await _appInventoryHandler.ResetBaselineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // A single query on _baselineHandler, separate from the software baseline cases
                // above.
                case IpcCommand.GetSecurityBaseline:
                {
                    if (_baselineHandler is null) return BaselineUnavailable();
                    var req = IpcJson.Deserialize<GetSecurityBaselineRequest>(request.PayloadJson)!;
                    var result = await _baselineHandler.GetBaselineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The three privacy commands share _privacyHandler and PrivacyUnavailable.
                case IpcCommand.GetBrowserPrivacy:
                {
                    if (_privacyHandler is null) return PrivacyUnavailable();
                    var req = IpcJson.Deserialize<GetBrowserPrivacyRequest>(request.PayloadJson)!;
                    var result = await _privacyHandler.GetBrowserPrivacyAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CleanBrowserData:
                {
                    if (_privacyHandler is null) return PrivacyUnavailable();
                    var req = IpcJson.Deserialize<CleanBrowserDataRequest>(request.PayloadJson)!;
                    var result = await _privacyHandler.CleanBrowserDataAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetPrivacyScore:
                {
                    if (_privacyHandler is null) return PrivacyUnavailable();
                    var req = IpcJson.Deserialize<GetPrivacyScoreRequest>(request.PayloadJson)!;
                    var result = await _privacyHandler.GetPrivacyScoreAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The five maintenance commands share _maintenanceHandler and
                // MaintenanceUnavailable.
                case IpcCommand.MeasureTempCleanup:
                {
                    if (_maintenanceHandler is null) return MaintenanceUnavailable();
                    var req = IpcJson.Deserialize<MeasureTempCleanupRequest>(request.PayloadJson)!;
                    var result = await _maintenanceHandler.MeasureTempAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CleanTempFiles:
                {
                    if (_maintenanceHandler is null) return MaintenanceUnavailable();
                    var req = IpcJson.Deserialize<CleanTempFilesRequest>(request.PayloadJson)!;
                    var result = await _maintenanceHandler.CleanTempAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.FindLargeFiles:
                {
                    if (_maintenanceHandler is null) return MaintenanceUnavailable();
                    var req = IpcJson.Deserialize<FindLargeFilesRequest>(request.PayloadJson)!;
                    var result = await _maintenanceHandler.FindLargeFilesAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.FindDuplicateFiles:
                {
                    if (_maintenanceHandler is null) return MaintenanceUnavailable();
                    var req = IpcJson.Deserialize<FindDuplicateFilesRequest>(request.PayloadJson)!;
                    var result = await _maintenanceHandler.FindDuplicatesAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetMaintenanceSummary:
                {
                    if (_maintenanceHandler is null) return MaintenanceUnavailable();
                    var req = IpcJson.Deserialize<GetMaintenanceSummaryRequest>(request.PayloadJson)!;
                    var result = await _maintenanceHandler.GetSummaryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The six action center commands share _actionCenterHandler and
                // ActionCenterUnavailable.
                case IpcCommand.GetActionCenter:
                {
                    if (_actionCenterHandler is null) return ActionCenterUnavailable();
                    var req = IpcJson.Deserialize<GetActionCenterRequest>(request.PayloadJson)!;
                    var result = await _actionCenterHandler.GetActionCenterAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetNotificationRules:
                {
                    if (_actionCenterHandler is null) return ActionCenterUnavailable();
                    var req = IpcJson.Deserialize<GetNotificationRulesRequest>(request.PayloadJson)!;
                    var result = await _actionCenterHandler.GetRulesAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetNotificationRules:
                {
                    if (_actionCenterHandler is null) return ActionCenterUnavailable();
                    var req = IpcJson.Deserialize<SetNotificationRulesRequest>(request.PayloadJson)!;
                    var result = await _actionCenterHandler.SetRulesAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.DismissAction:
                {
                    if (_actionCenterHandler is null) return ActionCenterUnavailable();
                    var req = IpcJson.Deserialize<DismissActionRequest>(request.PayloadJson)!;
                    var result = await _actionCenterHandler.DismissAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SnoozeAction:
                {
                    if (_actionCenterHandler is null) return ActionCenterUnavailable();
                    var req = IpcJson.Deserialize<SnoozeActionRequest>(request.PayloadJson)!;
                    var result = await _actionCenterHandler.SnoozeAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetActionHistory:
                {
                    if (_actionCenterHandler is null) return ActionCenterUnavailable();
                    var req = IpcJson.Deserialize<GetActionHistoryRequest>(request.PayloadJson)!;
                    var result = await _actionCenterHandler.GetHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Single-command features follow here (scan intelligence, then timeline), each
                // with its own handler and message.
                case IpcCommand.GetScanIntelligence:
                {
                    if (_scanIntelligenceHandler is null) return ScanIntelligenceUnavailable();
                    var req = IpcJson.Deserialize<GetScanIntelligenceRequest>(request.PayloadJson)!;
                    var result = await _scanIntelligenceHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetSecurityTimeline:
                {
                    if (_timelineHandler is null) return TimelineUnavailable();
                    var req = IpcJson.Deserialize<GetSecurityTimelineRequest>(request.PayloadJson)!;
                    var result = await _timelineHandler.GetTimelineAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The three remediation commands share _remediationHandler and
                // RemediationUnavailable.
                case IpcCommand.GetRemediationCenter:
                {
                    if (_remediationHandler is null) return RemediationUnavailable();
                    var req = IpcJson.Deserialize<GetRemediationCenterRequest>(request.PayloadJson)!;
                    var result = await _remediationHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CompleteRemediation:
                {
                    if (_remediationHandler is null) return RemediationUnavailable();
                    var req = IpcJson.Deserialize<CompleteRemediationRequest>(request.PayloadJson)!;
                    var result = await _remediationHandler.CompleteAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.IgnoreRemediation:
                {
                    if (_remediationHandler is null) return RemediationUnavailable();
                    var req = IpcJson.Deserialize<IgnoreRemediationRequest>(request.PayloadJson)!;
                    var result = await _remediationHandler.IgnoreAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four report pack commands share _reportPackHandler, separate from the
                // reporting handler above.
                case IpcCommand.GenerateReportPack:
                {
                    if (_reportPackHandler is null) return ReportPackUnavailable();
                    var req = IpcJson.Deserialize<GenerateReportPackRequest>(request.PayloadJson)!;
                    var result = await _reportPackHandler.GeneratePackAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetReportPacks:
                {
                    if (_reportPackHandler is null) return ReportPackUnavailable();
                    var req = IpcJson.Deserialize<GetReportPacksRequest>(request.PayloadJson)!;
                    var result = await _reportPackHandler.GetPacksAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SaveReportPack:
                {
                    if (_reportPackHandler is null) return ReportPackUnavailable();
                    var req = IpcJson.Deserialize<SaveReportPackRequest>(request.PayloadJson)!;
                    var result = await _reportPackHandler.SavePackAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.DeleteReportPack:
                {
                    if (_reportPackHandler is null) return ReportPackUnavailable();
                    var req = IpcJson.Deserialize<DeleteReportPackRequest>(request.PayloadJson)!;
                    var result = await _reportPackHandler.DeletePackAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four scheduler commands share _schedulerHandler and SchedulerUnavailable.
                case IpcCommand.GetScheduledTasks:
                {
                    if (_schedulerHandler is null) return SchedulerUnavailable();
                    var req = IpcJson.Deserialize<GetScheduledTasksRequest>(request.PayloadJson)!;
                    var result = await _schedulerHandler.GetTasksAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SaveScheduledTask:
                {
                    if (_schedulerHandler is null) return SchedulerUnavailable();
                    var req = IpcJson.Deserialize<SaveScheduledTaskRequest>(request.PayloadJson)!;
                    var result = await _schedulerHandler.SaveTaskAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.DeleteScheduledTask:
                {
                    if (_schedulerHandler is null) return SchedulerUnavailable();
                    var req = IpcJson.Deserialize<DeleteScheduledTaskRequest>(request.PayloadJson)!;
                    var result = await _schedulerHandler.DeleteTaskAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RunScheduledTaskNow:
                {
                    if (_schedulerHandler is null) return SchedulerUnavailable();
                    var req = IpcJson.Deserialize<RunScheduledTaskNowRequest>(request.PayloadJson)!;
                    var result = await _schedulerHandler.RunNowAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // A single query on the threat dashboard handler.
                case IpcCommand.GetThreatDashboard:
                {
                    if (_threatDashboardHandler is null) return ThreatDashboardUnavailable();
                    var req = IpcJson.Deserialize<GetThreatDashboardRequest>(request.PayloadJson)!;
                    var result = await _threatDashboardHandler.GetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Health and the support bundle both go to _productHealthHandler and report
                // absence as DiagnosticsUnavailable.
                case IpcCommand.GetProductHealth:
                {
                    if (_productHealthHandler is null) return DiagnosticsUnavailable();
                    var req = IpcJson.Deserialize<GetProductHealthRequest>(request.PayloadJson)!;
                    var result = await _productHealthHandler.GetHealthAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetSupportBundle:
                {
                    if (_productHealthHandler is null) return DiagnosticsUnavailable();
                    var req = IpcJson.Deserialize<GetSupportBundleRequest>(request.PayloadJson)!;
                    var result = await _productHealthHandler.GetSupportBundleAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Configuration commands are distinct from the settings commands above: a
                // different handler, different request types and a different unavailability
                // message.
                case IpcCommand.ExportConfiguration:
                {
                    if (_configurationHandler is null) return ConfigurationUnavailable();
                    var req = IpcJson.Deserialize<ExportConfigurationRequest>(request.PayloadJson)!;
                    var result = await _configurationHandler.ExportAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ImportConfiguration:
                {
                    if (_configurationHandler is null) return ConfigurationUnavailable();
                    var req = IpcJson.Deserialize<ImportConfigurationRequest>(request.PayloadJson)!;
                    var result = await _configurationHandler.ImportAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ResetConfiguration:
                {
                    if (_configurationHandler is null) return ConfigurationUnavailable();
                    var req = IpcJson.Deserialize<ResetConfigurationRequest>(request.PayloadJson)!;
                    var result = await _configurationHandler.ResetAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CompareConfiguration:
                {
                    if (_configurationHandler is null) return ConfigurationUnavailable();
                    var req = IpcJson.Deserialize<CompareConfigurationRequest>(request.PayloadJson)!;
                    var result = await _configurationHandler.CompareAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // A single query on the operations handler.
                case IpcCommand.GetOperationsOverview:
                {
                    if (_operationsHandler is null) return OperationsUnavailable();
                    var req = IpcJson.Deserialize<GetOperationsOverviewRequest>(request.PayloadJson)!;
                    var result = await _operationsHandler.GetOverviewAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Both email commands share _emailHandler and EmailUnavailable.
                case IpcCommand.ScanEmail:
                {
                    if (_emailHandler is null) return EmailUnavailable();
                    var req = IpcJson.Deserialize<ScanEmailRequest>(request.PayloadJson)!;
                    var result = await _emailHandler.ScanEmailAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetMailHistory:
                {
                    if (_emailHandler is null) return EmailUnavailable();
                    var req = IpcJson.Deserialize<GetMailHistoryRequest>(request.PayloadJson)!;
                    var result = await _emailHandler.GetMailHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The four channel commands share _channelHandler and ChannelUnavailable.
                case IpcCommand.ScanChannelFile:
                {
                    if (_channelHandler is null) return ChannelUnavailable();
                    var req = IpcJson.Deserialize<ScanChannelFileRequest>(request.PayloadJson)!;
                    var result = await _channelHandler.ScanChannelFileAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CheckChannelLink:
                {
                    if (_channelHandler is null) return ChannelUnavailable();
                    var req = IpcJson.Deserialize<CheckChannelLinkRequest>(request.PayloadJson)!;
                    var result = await _channelHandler.CheckChannelLinkAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetChannelStatus:
                {
                    if (_channelHandler is null) return ChannelUnavailable();
                    var req = IpcJson.Deserialize<GetChannelStatusRequest>(request.PayloadJson)!;
                    var result = await _channelHandler.GetChannelStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetChannelHistory:
                {
                    if (_channelHandler is null) return ChannelUnavailable();
                    var req = IpcJson.Deserialize<GetChannelHistoryRequest>(request.PayloadJson)!;
                    var result = await _channelHandler.GetChannelHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The five exploit protection commands, including the behavior monitor ones, share
                // _exploitHandler and ExploitUnavailable.
                case IpcCommand.GetExploitProtectionStatus:
                {
                    if (_exploitHandler is null) return ExploitUnavailable();
                    var req = IpcJson.Deserialize<GetExploitProtectionStatusRequest>(request.PayloadJson)!;
                    var result = await _exploitHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetBehaviorAlerts:
                {
                    if (_exploitHandler is null) return ExploitUnavailable();
                    var req = IpcJson.Deserialize<GetBehaviorAlertsRequest>(request.PayloadJson)!;
                    var result = await _exploitHandler.GetBehaviorAlertsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetBehaviorMonitor:
                {
                    if (_exploitHandler is null) return ExploitUnavailable();
                    var req = IpcJson.Deserialize<SetBehaviorMonitorRequest>(request.PayloadJson)!;
                    var result = await _exploitHandler.SetBehaviorMonitorAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetExploitHardeningOptions:
                {
                    if (_exploitHandler is null) return ExploitUnavailable();
                    var req = IpcJson.Deserialize<GetExploitHardeningOptionsRequest>(request.PayloadJson)!;
                    var result = await _exploitHandler.GetHardeningOptionsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ApplyExploitHardening:
                {
                    if (_exploitHandler is null) return ExploitUnavailable();
                    var req = IpcJson.Deserialize<ApplyExploitHardeningRequest>(request.PayloadJson)!;
                    var result = await _exploitHandler.ApplyHardeningAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Both boot-time commands share _bootTimeHandler and BootTimeUnavailable.
                case IpcCommand.GetBootTimeStatus:
                {
                    if (_bootTimeHandler is null) return BootTimeUnavailable();
                    var req = IpcJson.Deserialize<GetBootTimeStatusRequest>(request.PayloadJson)!;
                    var result = await _bootTimeHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetBootSessionHistory:
                {
                    if (_bootTimeHandler is null) return BootTimeUnavailable();
                    var req = IpcJson.Deserialize<GetBootSessionHistoryRequest>(request.PayloadJson)!;
                    var result = await _bootTimeHandler.GetHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Kernel evidence and driver status each have their own handler and message.
                case IpcCommand.GetKernelEvidence:
                {
                    if (_kernelEvidenceHandler is null) return KernelEvidenceUnavailable();
                    var req = IpcJson.Deserialize<GetKernelEvidenceRequest>(request.PayloadJson)!;
                    var result = await _kernelEvidenceHandler.GetEvidenceAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetDriverStatus:
                {
                    if (_driverStatusHandler is null) return DriverStatusUnavailable();
                    var req = IpcJson.Deserialize<GetDriverStatusRequest>(request.PayloadJson)!;
                    var result = await _driverStatusHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Generic findings go to _detectionHandler. Four later cases send the same
                // GetFindingsRequest type to other IDetectionCommandHandler fields, so the
                // command, not the payload, decides the source.
                case IpcCommand.GetFindings:
                {
                    if (_detectionHandler is null) return DetectionUnavailable();
                    var req = IpcJson.Deserialize<GetFindingsRequest>(request.PayloadJson)!;
                    var result = await _detectionHandler.GetFindingsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Scan history uses a shorter inline message instead of a helper.
                case IpcCommand.GetScanHistory:
                {
                    if (_scanHistoryHandler is null) return new IpcResponse(false, "Scan history is not available.");
                    var req = IpcJson.Deserialize<GetScanHistoryRequest>(request.PayloadJson)!;
                    var result = await _scanHistoryHandler.GetScanHistoryAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetNetworkEvidence:
                {
                    if (_networkEvidenceHandler is null) return NetworkEvidenceUnavailable();
                    var req = IpcJson.Deserialize<GetNetworkEvidenceRequest>(request.PayloadJson)!;
                    var result = await _networkEvidenceHandler.GetNetworkEvidenceAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Same request type and call as GetFindings, but served by _networkIdsHandler with
                // its own unavailability message.
                case IpcCommand.GetNetworkIdsFindings:
                {
                    if (_networkIdsHandler is null) return NetworkIdsUnavailable();
                    var req = IpcJson.Deserialize<GetFindingsRequest>(request.PayloadJson)!;
                    var result = await _networkIdsHandler.GetFindingsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Served by _cloudReputationFindingsHandler, but a missing findings handler
                // reports CloudProtectionUnavailable, the same text used when
                // _cloudProtectionHandler is missing for the three cases below.
                case IpcCommand.GetCloudReputationFindings:
                {
                    if (_cloudReputationFindingsHandler is null) return CloudProtectionUnavailable();
                    var req = IpcJson.Deserialize<GetFindingsRequest>(request.PayloadJson)!;
                    var result = await _cloudReputationFindingsHandler.GetFindingsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetCloudProtectionStatus:
                {
                    if (_cloudProtectionHandler is null) return CloudProtectionUnavailable();
                    var req = IpcJson.Deserialize<GetCloudProtectionStatusRequest>(request.PayloadJson)!;
                    var result = await _cloudProtectionHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CheckHashReputation:
                {
                    if (_cloudProtectionHandler is null) return CloudProtectionUnavailable();
                    var req = IpcJson.Deserialize<CheckHashReputationRequest>(request.PayloadJson)!;
                    var result = await _cloudProtectionHandler.CheckHashAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetCloudProtection:
                {
                    if (_cloudProtectionHandler is null) return CloudProtectionUnavailable();
                    var req = IpcJson.Deserialize<SetCloudProtectionRequest>(request.PayloadJson)!;
                    var result = await _cloudProtectionHandler.SetCloudProtectionAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The same pattern as cloud reputation: _darkWebFindingsHandler serves the
                // findings, _darkWebHandler serves status and breach checks, and both report
                // absence as DarkWebUnavailable.
                case IpcCommand.GetDarkWebFindings:
                {
                    if (_darkWebFindingsHandler is null) return DarkWebUnavailable();
                    var req = IpcJson.Deserialize<GetFindingsRequest>(request.PayloadJson)!;
                    var result = await _darkWebFindingsHandler.GetFindingsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetDarkWebStatus:
                {
                    if (_darkWebHandler is null) return DarkWebUnavailable();
                    var req = IpcJson.Deserialize<GetDarkWebStatusRequest>(request.PayloadJson)!;
                    var result = await _darkWebHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CheckBreach:
                {
                    if (_darkWebHandler is null) return DarkWebUnavailable();
                    var req = IpcJson.Deserialize<CheckBreachRequest>(request.PayloadJson)!;
                    var result = await _darkWebHandler.CheckBreachAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // _parentalFindingsHandler serves the findings; the six parental cases below use
                // _parentalHandler, and all seven share ParentalUnavailable.
                case IpcCommand.GetParentalFindings:
                {
                    if (_parentalFindingsHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<GetFindingsRequest>(request.PayloadJson)!;
                    var result = await _parentalFindingsHandler.GetFindingsAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetParentalStatus:
                {
                    if (_parentalHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<GetParentalStatusRequest>(request.PayloadJson)!;
                    var result = await _parentalHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetParentalPolicy:
                {
                    if (_parentalHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<GetParentalPolicyRequest>(request.PayloadJson)!;
                    var result = await _parentalHandler.GetPolicyAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetParentalProfile:
                {
                    if (_parentalHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<SetParentalProfileRequest>(request.PayloadJson)!;
                    var result = await _parentalHandler.SetProfileAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetActiveProfile:
                {
                    if (_parentalHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<SetActiveProfileRequest>(request.PayloadJson)!;
                    var result = await _parentalHandler.SetActiveProfileAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.CheckDestination:
                {
                    if (_parentalHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<CheckDestinationRequest>(request.PayloadJson)!;
                    var result = await _parentalHandler.CheckDestinationAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ApplyParentalBlock:
                {
                    if (_parentalHandler is null) return ParentalUnavailable();
                    var req = IpcJson.Deserialize<ApplyParentalBlockRequest>(request.PayloadJson)!;
                    var result = await _parentalHandler.ApplyBlockAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // The five network prevention commands share _networkPreventionHandler and
                // PreventionUnavailable.
                case IpcCommand.AddBlockRule:
                {
                    if (_networkPreventionHandler is null) return PreventionUnavailable();
                    var req = IpcJson.Deserialize<AddBlockRuleRequest>(request.PayloadJson)!;
                    var result = await _networkPreventionHandler.AddBlockRuleAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.RemoveBlockRule:
                {
                    if (_networkPreventionHandler is null) return PreventionUnavailable();
                    var req = IpcJson.Deserialize<RemoveBlockRuleRequest>(request.PayloadJson)!;
                    var result = await _networkPreventionHandler.RemoveBlockRuleAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.SetPreventionEnabled:
                {
                    if (_networkPreventionHandler is null) return PreventionUnavailable();
                    var req = IpcJson.Deserialize<SetPreventionEnabledRequest>(request.PayloadJson)!;
                    var result = await _networkPreventionHandler.SetEnabledAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.ClearAllBlocks:
                {
                    if (_networkPreventionHandler is null) return PreventionUnavailable();
                    var req = IpcJson.Deserialize<ClearAllBlocksRequest>(request.PayloadJson)!;
                    var result = await _networkPreventionHandler.ClearAllAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                case IpcCommand.GetPreventionStatus:
                {
                    if (_networkPreventionHandler is null) return PreventionUnavailable();
                    var req = IpcJson.Deserialize<GetPreventionStatusRequest>(request.PayloadJson)!;
                    var result = await _networkPreventionHandler.GetStatusAsync(req, ct).ConfigureAwait(false);
                    return new IpcResponse(true, PayloadJson: IpcJson.Serialize(result));
                }
                // Puts the command value in the text, so a client that sends a command this
                // service has no case for learns which one was not recognized.
                default:
                    return new IpcResponse(false, $"Unknown command: {request.Command}");
            }
        }
        catch (Exception ex)
        {
            // Password-bearing request types (see AuthorizationSensitivity) must never have their free-form
            // exception text reach the client or the log: JSON serializer exceptions can quote offending input
            // values, which include the submitted password on a malformed configure/change/remove
            // payload.
            var sensitive = AuthorizationSensitivity.IsPasswordBearing(request.Command);
            // Example: a failure while handling a password-bearing command logs only the exception
            // type name with no exception object, and the client reads "Authorization request
            // failed.". A failure in any other command, say GetUsbAudit, logs the full exception
            // and returns ex.Message to the client.
            _log.Error(
                $"[Ipc] Command {request.Command} failed with an unhandled exception" +
                (sensitive ? $" ({ex.GetType().Name}; details redacted — password-bearing command)." : "."),
                sensitive ? null : ex);
            var clientMessage = sensitive ? "Authorization request failed." : ex.Message;
            return new IpcResponse(false, clientMessage);
        }
    }

    /// <summary>
    /// Each helper below builds a new failure response with a fixed message and no payload; they
    /// use no instance state, so they are static. This one serves the five quarantine commands.
    /// </summary>
    private static IpcResponse QuarantineUnavailable() =>
        new(false, "Quarantine is not available on this service instance.");

    /// <summary>
    /// Used only by the three exclusion commands; the exclusion step after a restore reports
    /// nothing when the handler is missing.
    /// </summary>
    private static IpcResponse ExclusionsUnavailable() =>
        new(false, "Exclusions are not available on this service instance.");

    /// <summary>
    /// Used by the two email commands.
    /// </summary>
    private static IpcResponse EmailUnavailable() =>
        new(false, "Email protection is not available on this service instance.");

    /// <summary>
    /// Used by the four channel commands.
    /// </summary>
    private static IpcResponse ChannelUnavailable() =>
        new(false, "Channel protection is not available on this service instance.");

    /// <summary>
    /// Used by the five exploit protection commands.
    /// </summary>
    private static IpcResponse ExploitUnavailable() =>
        new(false, "Exploit protection is not available on this service instance.");

    /// <summary>
    /// Used by the two boot-time commands.
    /// </summary>
    private static IpcResponse BootTimeUnavailable() =>
        new(false, "Boot-time protection is not available on this service instance.");

    /// <summary>
    /// Used only by GetKernelEvidence.
    /// </summary>
    private static IpcResponse KernelEvidenceUnavailable() =>
        new(false, "Kernel evidence is not available on this service instance.");

    /// <summary>
    /// Used only by GetDriverStatus.
    /// </summary>
    private static IpcResponse DriverStatusUnavailable() =>
        new(false, "Driver lifecycle status is not available on this service instance.");

    /// <summary>
    /// Used only by GetFindings; the other findings commands answer with their own feature
    /// messages.
    /// </summary>
    private static IpcResponse DetectionUnavailable() =>
        new(false, "Detection framework is not available on this service instance.");

    /// <summary>
    /// Used only by GetNetworkEvidence.
    /// </summary>
    private static IpcResponse NetworkEvidenceUnavailable() =>
        new(false, "Network evidence is not available on this service instance.");

    /// <summary>
    /// Used only by GetNetworkIdsFindings, although its handler has the same interface as the
    /// generic findings handler.
    /// </summary>
    private static IpcResponse NetworkIdsUnavailable() =>
        new(false, "Network IDS is not available on this service instance.");

    /// <summary>
    /// Covers the six activation commands and AcknowledgeTrialNotice, including the case where the
    /// activation handler exists but lacks the trial-notice interface.
    /// </summary>
    private static IpcResponse ActivationUnavailable() =>
        new(false, "License activation is not available on this service instance.");

    /// <summary>
    /// Used by all six update commands, including ReportUserActivity.
    /// </summary>
    private static IpcResponse UpdateUnavailable() =>
        new(false, "Product updates are not available on this service instance.");

    /// <summary>
    /// Shared by four commands across two handlers, the reputation findings handler and
    /// _cloudProtectionHandler, so editing this text changes the answer for both.
    /// </summary>
    private static IpcResponse CloudProtectionUnavailable() =>
        new(false, "Cloud Protection is not available on this service instance.");

    /// <summary>
    /// Shared by three commands across _darkWebFindingsHandler and _darkWebHandler.
    /// </summary>
    private static IpcResponse DarkWebUnavailable() =>
        new(false, "Dark Web Monitoring is not available on this service instance.");

    /// <summary>
    /// Shared by seven commands across _parentalFindingsHandler and _parentalHandler.
    /// </summary>
    private static IpcResponse ParentalUnavailable() =>
        new(false, "Parental Control is not available on this service instance.");

    /// <summary>
    /// Used by the five network prevention commands.
    /// </summary>
    private static IpcResponse PreventionUnavailable() =>
        new(false, "Network prevention is not available on this service instance.");

    /// <summary>
    /// Used by the five settings commands.
    /// </summary>
    private static IpcResponse SettingsUnavailable() =>
        new(false, "Settings are not available on this service instance.");

    /// <summary>
    /// Used by the four service control commands.
    /// </summary>
    private static IpcResponse ServiceControlUnavailable() =>
        new(false, "Service control is not available on this service instance.");

    /// <summary>
    /// Used by the two vulnerability assessment commands.
    /// </summary>
    private static IpcResponse VulnAssessmentUnavailable() =>
        new(false, "Vulnerability assessment is not available on this service instance.");

    /// <summary>
    /// Used by the six startup protection commands.
    /// </summary>
    private static IpcResponse StartupUnavailable() =>
        new(false, "Startup/Autorun protection is not available on this service instance.");

    /// <summary>
    /// Shared by five commands across _tamperHandler and _tamperHardeningHandler.
    /// </summary>
    private static IpcResponse TamperUnavailable() =>
        new(false, "Tamper protection is not available on this service instance.");

    /// <summary>
    /// Used by the two Wi-Fi commands.
    /// </summary>
    private static IpcResponse WifiUnavailable() =>
        new(false, "Wi-Fi scanning is not available on this service instance.");

    /// <summary>
    /// Shared by CheckUrl and the seven commands of _webProtectionHandler2, so its text is the same
    /// whichever of the two handlers is missing.
    /// </summary>
    private static IpcResponse WebProtectionUnavailable() =>
        new(false, "Anti-phishing URL analysis is not available on this service instance.");

    /// <summary>
    /// Shared by five commands across _firewallHandler and _firewallRuleHandler.
    /// </summary>
    private static IpcResponse FirewallUnavailable() =>
        new(false, "Firewall status is not available on this service instance.");

    /// <summary>
    /// Used by the two patch commands.
    /// </summary>
    private static IpcResponse PatchUnavailable() =>
        new(false, "Patch monitoring is not available on this service instance.");

    /// <summary>
    /// Used only by GetWatchdogHistory.
    /// </summary>
    private static IpcResponse WatchdogUnavailable() =>
        new(false, "Watchdog history is not available on this service instance.");

    /// <summary>
    /// Used by the four data protection commands.
    /// </summary>
    private static IpcResponse DataProtectionUnavailable() =>
        new(false, "Data protection is not available on this service instance.");

    /// <summary>
    /// Used by the four system security commands.
    /// </summary>
    private static IpcResponse SystemSecurityUnavailable() =>
        new(false, "System security is not available on this service instance.");

    /// <summary>
    /// Used by the four backup commands.
    /// </summary>
    private static IpcResponse BackupUnavailable() =>
        new(false, "Backup is not available on this service instance.");

    /// <summary>
    /// Used only by GetDeviceHealth.
    /// </summary>
    private static IpcResponse DeviceHealthUnavailable() =>
        new(false, "Device health is not available on this service instance.");

    /// <summary>
    /// Used by the four USB commands.
    /// </summary>
    private static IpcResponse UsbUnavailable() =>
        new(false, "USB protection is not available on this service instance.");

    /// <summary>
    /// Used by the four reporting commands, not by the report pack ones.
    /// </summary>
    private static IpcResponse ReportUnavailable() =>
        new(false, "Reporting is not available on this service instance.");

    /// <summary>
    /// Used by the two ClamAV commands.
    /// </summary>
    private static IpcResponse ClamAvStatusUnavailable() =>
        new(false, "ClamAV status is not available on this service instance.");

    /// <summary>
    /// Used by all seven authorization commands, including the status query that takes no payload.
    /// </summary>
    private static IpcResponse AuthorizationUnavailable() =>
        new(false, "Settings authorization is not available on this service instance.");

    /// <summary>
    /// Used by the three security utility commands.
    /// </summary>
    private static IpcResponse SecurityUtilitiesUnavailable() =>
        new(false, "Security utilities are not available on this service instance.");

    /// <summary>
    /// Used by the four application inventory commands.
    /// </summary>
    private static IpcResponse AppInventoryUnavailable() =>
        new(false, "Application inventory is not available on this service instance.");

    /// <summary>
    /// Used only by GetSecurityBaseline.
    /// </summary>
    private static IpcResponse BaselineUnavailable() =>
        new(false, "Security baseline is not available on this service instance.");

    /// <summary>
    /// Used by the three privacy commands.
    /// </summary>
    private static IpcResponse PrivacyUnavailable() =>
        new(false, "Privacy protection is not available on this service instance.");

    /// <summary>
    /// Used by the five maintenance commands.
    /// </summary>
    private static IpcResponse MaintenanceUnavailable() =>
        new(false, "Maintenance tools are not available on this service instance.");

    /// <summary>
    /// Used by the six action center commands.
    /// </summary>
    private static IpcResponse ActionCenterUnavailable() =>
        new(false, "Action center is not available on this service instance.");

    /// <summary>
    /// Used only by GetScanIntelligence.
    /// </summary>
    private static IpcResponse ScanIntelligenceUnavailable() =>
        new(false, "Scan intelligence is not available on this service instance.");

    /// <summary>
    /// Used only by GetSecurityTimeline.
    /// </summary>
    private static IpcResponse TimelineUnavailable() =>
        new(false, "Security timeline is not available on this service instance.");

    /// <summary>
    /// Used by the three remediation commands.
    /// </summary>
    private static IpcResponse RemediationUnavailable() =>
        new(false, "Remediation center is not available on this service instance.");

    /// <summary>
    /// Used by the four report pack commands.
    /// </summary>
    private static IpcResponse ReportPackUnavailable() =>
        new(false, "Report packs are not available on this service instance.");

    /// <summary>
    /// Used by the four scheduler commands.
    /// </summary>
    private static IpcResponse SchedulerUnavailable() =>
        new(false, "The scheduler is not available on this service instance.");

    /// <summary>
    /// Used only by GetThreatDashboard.
    /// </summary>
    private static IpcResponse ThreatDashboardUnavailable() =>
        new(false, "The threat dashboard is not available on this service instance.");

    /// <summary>
    /// Used by GetProductHealth and GetSupportBundle, both served by _productHealthHandler.
    /// </summary>
    private static IpcResponse DiagnosticsUnavailable() =>
        new(false, "Diagnostics are not available on this service instance.");

    /// <summary>
    /// Used by the four configuration commands, not by the settings commands.
    /// </summary>
    private static IpcResponse ConfigurationUnavailable() =>
        new(false, "Configuration management is not available on this service instance.");

    /// <summary>
    /// Used only by GetOperationsOverview.
    /// </summary>
    private static IpcResponse OperationsUnavailable() =>
        new(false, "The operations overview is not available on this service instance.");
}
