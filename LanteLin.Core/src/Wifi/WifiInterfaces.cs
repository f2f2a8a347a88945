using LanteLin.Contracts;

namespace LanteLin.Core.Wifi;

/// <summary>Reads the visible Wi-Fi networks (Windows: the WLAN API).</summary>
public interface IWifiScanner
{
    Task<WifiScanData> ScanAsync(CancellationToken cancellationToken);
}

/// <summary>Scans and assesses Wi-Fi networks and keeps the last result.</summary>
public interface IWifiScanService
{
    WifiScanResult? LastResult { get; }
    Task<WifiScanResult> ScanAsync(CancellationToken cancellationToken);
    Task<WifiScanResult> ActiveScanAsync(CancellationToken cancellationToken);
}

/// <summary>The Wi-Fi status and rescan commands.</summary>
public interface IWifiCommandHandler
{
    Task<GetWifiStatusResponse> GetStatusAsync(GetWifiStatusRequest request, CancellationToken cancellationToken);
    Task<RescanWifiResponse> RescanAsync(RescanWifiRequest request, CancellationToken cancellationToken);
}

/// <summary>An assessed scan with the recent changes and the monitor state.</summary>
public sealed record WifiScanResult(
    IReadOnlyList<WifiAssessedNetwork> Networks,
    IReadOnlyList<WifiChange> Changes,
    WifiProviderStatus Status,
    WifiMonitoringState MonitoringState,
    DateTimeOffset ScannedAtUtc,
    string? Message);
