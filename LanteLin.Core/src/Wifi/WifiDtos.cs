namespace LanteLin.Core.Wifi;

/// <summary>
/// Risk level of a Wi-Fi network. Distinct from
/// <see cref="WifiSecurityType"/> — this is the user-facing assessment level.
/// </summary>
public enum WifiRiskLevel
{
    /// <summary>
    /// Members run from least to most severe, so the default value is Safe.
    /// </summary>
    Safe,
    Caution,
    Warning,
    Danger
}

/// <summary>
/// One visible Wi-Fi network as reported by a scan.
/// </summary>
public sealed record WifiNetwork(
    string Ssid,
    string Bssid,
    WifiSecurityType Security,
    int SignalQuality,
    bool Connected,
    bool Hidden);

/// <summary>
/// Assessment verdict for one network.
/// </summary>
public sealed record WifiRiskAssessment(
    WifiRiskLevel Level,
    string Reason,
    string Recommendation);

/// <summary>
/// One visible Wi-Fi network paired with its risk assessment.
/// </summary>
public sealed record WifiAssessedNetwork(
    WifiNetwork Network,
    WifiRiskAssessment Assessment);

/// <summary>
/// Raw scan data from the provider, before assessment is applied.
/// </summary>
public sealed record WifiScanData(
    WifiProviderStatus Status,
    IReadOnlyList<WifiNetwork> AvailableNetworks,
    WifiNetwork? CurrentConnection,
    string? Message = null);

/// <summary>
/// A notable difference between two successive scans.
/// </summary>
public sealed record WifiChange(
    WifiChangeType Type,
    string Ssid,
    string Detail);
