namespace LanteLin.Contracts;

/// <summary>The last Wi-Fi scan: visible networks with their assessments, and what changed since the scan before.</summary>
public sealed record WifiScanStatusDto(
    string Status,
    IReadOnlyList<WifiNetworkDto> Networks,
    int NetworkCount,
    string MonitoringState,
    IReadOnlyList<WifiChangeDto> Changes,
    DateTimeOffset? LastScanUtc,
    string? Message);

public sealed record GetWifiStatusRequest;

public sealed record GetWifiStatusResponse(WifiScanStatusDto Status);

/// <summary>Force a fresh active scan.</summary>
public sealed record RescanWifiRequest;

public sealed record RescanWifiResponse(WifiScanStatusDto Status);
