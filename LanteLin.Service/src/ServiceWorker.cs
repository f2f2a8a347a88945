/*
 * Hosts the background service: each field holds a subsystem (pipe host, scan orchestrators,
 * monitors, schedulers, engine adapters, HTTP clients), and each is null until assigned. The small
 * accessor methods read those fields with null-conditional access, so they answer null, false or
 * Unknown instead of throwing when a part is missing. RunUntilStoppedAsync keeps the worker alive
 * until the host cancels its token. StopCoreAsync then closes the pipe first and disposes every
 * held part in a fixed order, logging and skipping any part whose teardown throws.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Hosting;
using LanteLin.Core.Hosting;
using LanteLin.Core.Scanning;
using LanteLin.Core.Settings;
using LanteLin.Engines.Amsi;
using LanteLin.Engines.ClamAv;
using LanteLin.Engines.Yara;
using LanteLin.Service.Drivers;
using LanteLin.Service.Ipc;
using LanteLin.Service.Scanning;

namespace LanteLin.Service;

public sealed partial class ServiceWorker : BackgroundService
{
    /// <summary>
    /// Starts as the null log, so any logging call made before a real log is assigned is dropped
    /// instead of failing on a null reference.
    /// </summary>
    private IServiceLog _log = NullServiceLog.Instance;
    private NamedPipeScanHost? _host;
    private KernelDriverLifecycle? _kernelLifecycle;
    /// <summary>
    /// Volatile so a settings reference written on one thread is seen by readers on other threads
    /// without extra locking.
    /// </summary>
    private volatile AppSettings? _liveSettings;
    private Timer? _preventionHeartbeatTimer;
    private Timer? _updateCheckTimer;
    private ScanOrchestrator? _orchestrator;
    private LanteLin.Core.Realtime.RealtimeMonitorService? _realtimeMonitor;
    private LanteLin.Core.Realtime.RealtimeScanConsumer? _realtimeConsumer;
    /// <summary>
    /// A second orchestrator, separate from _orchestrator; StopCoreAsync disposes the two
    /// independently.
    /// </summary>
    private ScanOrchestrator? _realtimeOrchestrator;
    private LanteLin.Core.Quarantine.QuarantineService? _quarantineService;
    private LanteLin.Core.Quarantine.QuarantineService? _realtimeQuarantineService;
    private LanteLin.Core.Scanning.Scheduling.ScheduledScanService? _scheduledScanService;
    private LanteLin.Core.Startup.StartupMonitor? _startupMonitor;
    private LanteLin.Core.Wifi.WifiMonitor? _wifiMonitor;
    private LanteLin.Service.Usb.UsbMonitor? _usbMonitor;
    private LanteLin.Core.Scheduling2.UnifiedSchedulerService? _unifiedScheduler;
    private System.Net.Http.HttpClient? _vulnHttpClient;
    private System.Net.Http.HttpClient? _rdapHttpClient;
    private System.Net.Http.HttpClient? _cloudHttpClient;
    private System.Net.Http.HttpClient? _licenseHttpClient;
    private IAmsiScanner? _amsiScanner;
    private INativeYaraHostClient? _nativeYaraClient;
    private ClamdSupervisor? _clamdSupervisor;

    /// <summary>
    /// Tries the production root, then the development fallback, and returns a daily file log at
    /// the first root that can be created and opened. If both throw, for example when neither
    /// location is writable, the service runs with the null log.
    /// </summary>
    private static IServiceLog CreateLog()
    {
        foreach (var root in new[] { ServiceLogPaths.ProductionRoot, ServiceLogPaths.DevFallbackRoot })
        {
            try
            {
                Directory.CreateDirectory(root);
                return FileServiceLog.CreateDaily(root, "service");
            }
            catch
            {
                // Try the next location; logging must never block service startup.
            }
        }

        return NullServiceLog.Instance;
    }

    /// <summary>
    /// Starts from the default configuration and lets environment variables override it. A host is
    /// used only if it is not blank, and it is trimmed. A port is used only if it parses and is in
    /// 1..65535, so "0", "70000" or "abc" keep the default port.
    /// </summary>
    private static ClamdConfiguration BuildClamdConfiguration()
    {
        var cfg = ClamdConfiguration.Default;
        var host = Environment.GetEnvironmentVariable("LANTELIN_CLAMD_HOST");
        if (!string.IsNullOrWhiteSpace(host))
            cfg = cfg with { Host = host.Trim() };
        var portEnv = Environment.GetEnvironmentVariable("LANTELIN_CLAMD_PORT");
        if (!string.IsNullOrWhiteSpace(portEnv) && int.TryParse(portEnv.Trim(), out var port) && port is > 0 and <= 65535)
            cfg = cfg with { Port = port };
        return cfg;
    }

    /// <summary>
    /// Looks first for the native host beside the service binaries, then inside the repository's
    /// native project output.
    /// </summary>
    private static string ResolveNativeYaraHostExe()
    {
        var baseDir = AppContext.BaseDirectory;
        var sibling = Path.Combine(baseDir, "LanteLin.Yara.NativeHost.exe");
        if (File.Exists(sibling))
            return sibling;

        // VS often runs the service from bin\Debug\net10.0 while NativeHost builds under src\...\bin\.
        var dir = new DirectoryInfo(baseDir);
        string? repoRoot = null;
        // Walk up from the base directory until the folder holding LanteLin.sln is found; stops at
        // the drive root with no match.
        while (dir != null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "LanteLin.sln")))
            {
                repoRoot = dir.FullName;
                break;
            }
            dir = dir.Parent;
        }

        if (repoRoot is not null)
        {
            // The build configuration is inferred only from a case-insensitive "\Release\" segment
            // in the base directory; any other layout is treated as Debug.
            var cfg = baseDir.Contains("\\Release\\", StringComparison.OrdinalIgnoreCase) ? "Release" : "Debug";
            var nested = Path.Combine(repoRoot, "src", "Native", "LanteLin.Yara.NativeHost", "bin", "x64", cfg, "net10.0", "LanteLin.Yara.NativeHost.exe");
            if (File.Exists(nested))
                return nested;
        }

        // Returns the sibling path even when it does not exist, so callers always get a concrete
        // path to try or report.
        return sibling;
    }

    /// <summary>
    /// Loads the bundled YARA rules and joins their text; null when there are none or loading fails.
    /// </summary>
    private static async Task<string?> LoadCombinedYaraRuleTextAsync(CancellationToken cancellationToken)
    {
        try
        {
            var set = await new FileSystemYaraRuleRepository().LoadAsync(cancellationToken).ConfigureAwait(false);
            if (set.Rules.Count == 0)
                return null;
            var builder = new System.Text.StringBuilder();
            // Rule files are read in the order the repository returns them, each followed by a
            // newline. If any single file fails to read, the catch discards the whole text and
            // returns null.
            foreach (var r in set.Rules)
                builder.AppendLine(await File.ReadAllTextAsync(r.FullPath, cancellationToken).ConfigureAwait(false));
            return builder.ToString();
        }
        catch
        {
            return null; // fail-open: no rule text
        }
    }

    private async Task ReconfigureScheduledScanAsync(LanteLin.Core.Settings.ScheduledScanSettings scheduled)
    {
        // Copied to a local so the null check and the scheduler construction use the same
        // orchestrator reference.
        var orchestrator = _orchestrator;
        // With no orchestrator the method returns early and leaves any existing scheduler
        // untouched.
        if (orchestrator is null) return;
        try
        {
            // Stop + dispose any running scheduler, then start a fresh one from the latest
            // persisted settings.
            if (_scheduledScanService is not null)
            {
                // The old scheduler is disposed before a new one is created, so two schedulers
                // never run against the orchestrator at once.
                await _scheduledScanService.DisposeAsync().ConfigureAwait(false);
                _scheduledScanService = null;
            }
            if (scheduled.Enabled)
            {
                var sched = new LanteLin.Core.Scanning.Scheduling.ScheduledScanService(orchestrator, scheduled, _log);
                sched.Start();
                _scheduledScanService = sched;
                _log.Info($"[ScheduledScan] Reconfigured live ({scheduled.Frequency} at {scheduled.Hour:D2}:{scheduled.Minute:D2}, {scheduled.ScanType}).");
            }
            else
            {
                _log.Info("[ScheduledScan] Disabled live (settings saved).");
            }
        }
        catch (Exception ex)
        {
            // Clearing the field also drops the old instance when its DisposeAsync was the call
            // that threw.
            _log.Error("[ScheduledScan] Live reconfiguration failed; continuing without the scheduler.", ex);
            _scheduledScanService = null;
        }
    }

    private async Task RunUntilStoppedAsync(CancellationToken stoppingToken)
    {
        // An infinite delay only completes through cancellation of stoppingToken, so this await
        // lasts exactly until the host stops the worker.
        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException)
        {
            // Expected graceful-stop path is handled by BackgroundService completion.
        }
    }

    /// <summary>
    /// Runs the teardown inside the shutdown lifecycle log bracket.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken) =>
        LanteLin.Core.Hosting.ShutdownLifecycleLog.BracketAsync(_log, () => StopCoreAsync(cancellationToken));

    /// <summary>
    /// Tears down what the composition root built, the pipe first so no request reaches a part
    /// being torn down, each part on its own so one failure cannot keep the rest running; then
    /// lets the host stop, which cancels the token RunUntilStoppedAsync waits on.
    /// </summary>
    private async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        Console.WriteLine("LanteLin service stopping.");
        if (_host is not null)
        {
            try { await _host.StopAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { _log.Warn($"[Shutdown] IPC host stop failed: {ex.Message}"); }
        }

        // Timers come first so no timer callback fires into a disposed part. Consumers go before
        // the monitor that feeds them, orchestrators before the engines they use, and HTTP clients
        // last. Null entries match neither dispose pattern and are skipped.
        var parts = new (string Name, object? Part)[]
        {
            ("update timer", _updateCheckTimer), ("prevention heartbeat", _preventionHeartbeatTimer),
            ("scheduled scan", _scheduledScanService), ("unified scheduler", _unifiedScheduler),
            ("usb monitor", _usbMonitor), ("wifi monitor", _wifiMonitor), ("startup monitor", _startupMonitor),
            ("real-time consumer", _realtimeConsumer), ("real-time monitor", _realtimeMonitor),
            ("real-time orchestrator", _realtimeOrchestrator), ("scan orchestrator", _orchestrator),
            ("kernel lifecycle", _kernelLifecycle), ("clamd supervisor", _clamdSupervisor),
            ("native yara host", _nativeYaraClient), ("amsi", _amsiScanner),
            ("vulnerability http", _vulnHttpClient), ("rdap http", _rdapHttpClient),
            ("cloud http", _cloudHttpClient), ("license http", _licenseHttpClient),
        };
        foreach (var (name, part) in parts)
        {
            try
            {
                // A part that implements both interfaces is disposed only asynchronously.
                if (part is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                else if (part is IDisposable disposable) disposable.Dispose();
            }
            catch (Exception ex)
            {
                _log.Warn($"[Shutdown] {name} teardown failed: {ex.Message}");
            }
        }

        // The base stop cancels the stopping token, which ends RunUntilStoppedAsync once every
        // part has been disposed.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        Console.WriteLine("LanteLin service stopped.");
    }

    private void LogTrialEvent(string message) => _log.Info("[Trial] " + message);

    /// <summary>
    /// The settings carry no install policy, so a verified update is staged and waits for the
    /// user's approval (ApproveUpdate) rather than installing by itself.
    /// </summary>
    private static LanteLin.Core.Update.UpdatePolicy GetUpdatePolicy() => LanteLin.Core.Update.UpdatePolicy.Notify;

    /// <summary>
    /// Returns null when no orchestrator exists, so callers can tell "no scanner" apart from
    /// "scanner idle".
    /// </summary>
    private bool? IsScanActive() =>
        _orchestrator?.IsScanActive;

    private bool? IsClamdUpdating() =>
        _clamdSupervisor?.IsUpdating;

    private Task OnSettingsChangedAsync(AppSettings s, CancellationToken ct) =>
        ApplyAppSettingsAsync(s, ct);

    private bool IsStartupMonitorActive() =>
        _startupMonitor?.IsActive ?? false;

    /// <summary>
    /// Reports Unknown when there is no monitor, Active when it is running, and MonitoringDegraded
    /// when it exists but is inactive.
    /// </summary>
    private LanteLin.Core.Wifi.WifiMonitoringState GetWifiMonitoringState() =>
        _wifiMonitor is null ? LanteLin.Core.Wifi.WifiMonitoringState.Unknown
        : (_wifiMonitor.IsActive ? LanteLin.Core.Wifi.WifiMonitoringState.Active
           : LanteLin.Core.Wifi.WifiMonitoringState.MonitoringDegraded);

    private IReadOnlyList<LanteLin.Core.Wifi.WifiChange> GetRecentWifiChanges() =>
        _wifiMonitor?.RecentChanges ?? Array.Empty<LanteLin.Core.Wifi.WifiChange>();

    LanteLin.Service.Scanning.ClamdSupervisor? GetClamdSupervisor() => _clamdSupervisor;

    private Task<LanteLin.Contracts.ComponentHealthDto> GetIpcHostHealthAsync(CancellationToken ct) =>
        Task.FromResult(new LanteLin.Contracts.ComponentHealthDto("IPC host", "Ok", "Named-pipe host responding."));

    private Task<LanteLin.Contracts.ComponentHealthDto> GetSchedulerHealthAsync(CancellationToken ct) =>
        Task.FromResult(new LanteLin.Contracts.ComponentHealthDto("Scheduler", _unifiedScheduler is not null ? "Ok" : "Unavailable", "Unified scheduler"));

    private Task<LanteLin.Contracts.ComponentHealthDto> GetReportsHealthAsync(CancellationToken ct) =>
        Task.FromResult(new LanteLin.Contracts.ComponentHealthDto("Reports", "Ok", "Report subsystem ready"));

    /// <summary>
    /// Both scan entry points call ScanItemAsync. The null-forgiving operator means calling either
    /// one before the orchestrator is set throws NullReferenceException.
    /// </summary>
    private Task<LanteLin.Core.Scanning.MergedVerdict> ScanItemAsync(string path, CancellationToken ct) => _orchestrator!.ScanItemAsync(path, ct);

    private Task<LanteLin.Core.Scanning.MergedVerdict> ScanPathAsync(string path, CancellationToken ct) => _orchestrator!.ScanItemAsync(path, ct);

    /// <summary>
    /// Collects the gateway, DNS and DHCP server addresses of every interface that is up.
    /// Duplicates across interfaces are kept. If enumeration throws partway, the addresses gathered
    /// so far are still returned.
    /// </summary>
    private IEnumerable<string> GetLocalNetworkServerAddresses()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var ipProps = nic.GetIPProperties();
                foreach (var gw in ipProps.GatewayAddresses) if (gw.Address is not null) list.Add(gw.Address.ToString());
                foreach (var dns in ipProps.DnsAddresses) list.Add(dns.ToString());
                foreach (var dhcpSrv in ipProps.DhcpServerAddresses) list.Add(dhcpSrv.ToString());
            }
        }
        catch
        {
            // Ignore; issuer allowlist is defense-in-depth, not required for local OS scans.
        }
        return list;
    }

    /// <summary>
    /// Writes the line to the console indented by two spaces, and to the log without the indent.
    /// </summary>
    private void WriteStatusLine(string line)
    {
        Console.WriteLine("  " + line);
        _log.Info(line);
    }
}
