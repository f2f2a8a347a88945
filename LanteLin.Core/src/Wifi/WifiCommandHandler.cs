using LanteLin.Contracts;

namespace LanteLin.Core.Wifi;

/// <summary>
/// Handler for the Wi-Fi commands (status and rescan). Drives the injected
/// <see cref="IWifiScanService"/>.
/// </summary>
public sealed class WifiCommandHandler : IWifiCommandHandler
{
    private readonly IWifiScanService _service;

    public WifiCommandHandler(IWifiScanService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Reports the last known Wi-Fi result. A scan is run only when no result is available yet.
    /// </summary>
    public async Task<GetWifiStatusResponse> GetStatusAsync(GetWifiStatusRequest request, CancellationToken cancellationToken)
    {
        // A cached result is returned as is, even if stale. Only the first call, or a call before
        // any scan, pays for a scan.
        var result = _service.LastResult ?? await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new GetWifiStatusResponse(ToDto(result));
    }

    /// <summary>Forces a fresh active scan and waits until it completes.</summary>
    public async Task<RescanWifiResponse> RescanAsync(RescanWifiRequest request, CancellationToken cancellationToken)
    {
        // Unlike GetStatusAsync, this always scans and ignores any cached result.
        var result = await _service.ActiveScanAsync(cancellationToken).ConfigureAwait(false);
        return new RescanWifiResponse(ToDto(result));
    }

    private static WifiScanStatusDto ToDto(WifiScanResult result)
    {
        var networks = result.Networks
            .Select(a => new WifiNetworkDto(
                a.Network.Ssid,
                a.Network.Bssid,
                a.Network.Security.ToString(),
                a.Network.SignalQuality,
                a.Network.Connected,
                a.Network.Hidden,
                a.Assessment.Level.ToString(),
                a.Assessment.Reason,
                a.Assessment.Recommendation))
            .ToArray();

        var changes = result.Changes
            .Select(c => new WifiChangeDto(c.Type.ToString(), c.Ssid, c.Detail))
            .ToArray();

        return new WifiScanStatusDto(
            result.Status.ToString(),
            networks,
            networks.Length,
            result.MonitoringState.ToString(),
            changes,
            result.ScannedAtUtc,
            result.Message);
    }
}
