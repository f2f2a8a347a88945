using LanteLin.Core.Hosting;

namespace LanteLin.Core.Wifi;

/// <summary>
/// Read-only Wi-Fi audit: reads the visible networks (passively, or after an active rescan),
/// assesses each one, adds the monitor's recent changes and state, and keeps the last result.
/// </summary>
public sealed class WifiScanService : IWifiScanService
{
    private readonly IWifiScanner _scanner;
    private readonly IWifiScanner _activeScanner;
    private readonly Func<WifiMonitoringState> _monitoringState;
    private readonly Func<IReadOnlyList<WifiChange>> _recentChanges;
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly IServiceLog _log;
    private volatile WifiScanResult? _last;

    public WifiScanService(
        IWifiScanner scanner,
        IWifiScanner activeScanner,
        Func<WifiMonitoringState>? monitoringState = null,
        Func<IReadOnlyList<WifiChange>>? recentChanges = null,
        Func<DateTimeOffset>? nowUtc = null,
        IServiceLog? log = null)
    {
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _activeScanner = activeScanner ?? scanner;
        _monitoringState = monitoringState ?? (() => WifiMonitoringState.Unknown);
        _recentChanges = recentChanges ?? (() => Array.Empty<WifiChange>());
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        _log = log ?? NullServiceLog.Instance;
    }

    /// <inheritdoc />
    public WifiScanResult? LastResult => _last;

    /// <inheritdoc />
    public Task<WifiScanResult> ScanAsync(CancellationToken cancellationToken) => RunAsync(_scanner, cancellationToken);

    /// <inheritdoc />
    public Task<WifiScanResult> ActiveScanAsync(CancellationToken cancellationToken) => RunAsync(_activeScanner, cancellationToken);

    private async Task<WifiScanResult> RunAsync(IWifiScanner scanner, CancellationToken cancellationToken)
    {
        WifiScanData data;
        try
        {
            data = await scanner.ScanAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn($"[Wifi] Scan failed: {ex.Message}");
            data = new WifiScanData(WifiProviderStatus.Unavailable, Array.Empty<WifiNetwork>(), null, "Wi-Fi scan failed.");
        }

        var networks = data.AvailableNetworks.ToList();
        // The connected network is listed even when the available-network list misses it.
        if (data.CurrentConnection is { } current
            && !networks.Any(n => n.Connected && string.Equals(n.Ssid, current.Ssid, StringComparison.OrdinalIgnoreCase)))
        {
            networks.Insert(0, current);
        }

        var assessed = networks
            .Select(n => new WifiAssessedNetwork(n, WifiRiskAssessor.Assess(n)))
            .OrderByDescending(a => a.Network.Connected)
            .ThenByDescending(a => a.Assessment.Level)
            .ThenByDescending(a => a.Network.SignalQuality)
            .ToArray();

        var result = new WifiScanResult(
            assessed,
            _recentChanges(),
            data.Status,
            _monitoringState(),
            _nowUtc(),
            data.Message);
        _last = result;
        return result;
    }
}
