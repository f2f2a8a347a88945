using System;
using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>Human-readable text for the Wi-Fi monitor. Pure function of DTOs, so it never
/// blocks the UI thread.</summary>
public static class WifiStatusFormatter
{
    // Shown while no status has been read yet.
    private const string NotReadYet = "Last scan: not read yet";

    /// <summary>
    /// Public so callers can recognise when a network's own recommendation was replaced.
    /// </summary>
    public const string UnknownRecommendation =
        "Security could not be determined. Verify this network before trusting it.";

    public static string Summary(WifiScanStatusDto status)
    {
        // Null status means nothing has been read; this is distinct from a read that found zero
        // networks.
        if (status is null) return "Wi-Fi status not read yet";
        // Networks is dereferenced without a null check, so a non-null status must carry a
        // non-null list.
        var connected = status.Networks.FirstOrDefault(n => n.Connected);
        // The count comes from NetworkCount, not Networks.Count, so the two may disagree if the
        // DTO is inconsistent.
        string visible = $"{status.NetworkCount} network{(status.NetworkCount == 1 ? "" : "s")} visible";
        return connected is null ? $"{visible} · not connected" : $"{visible} · connected to {connected.Ssid}";
    }

    /// <summary>Tells a surface which empty state to show for the scan provider.</summary>
    public static string ProviderStatus(WifiScanStatusDto status) => status?.Status switch
    {
        "Available"   => string.Empty,
        "Unavailable" => "Wi-Fi scanning is unavailable — no wireless adapter, or the WLAN service is off.",
        "Degraded"    => "Wi-Fi results may be incomplete.",
        _             => string.Empty,
    };

    /// <summary>Provider status is what turns "collection worked but nothing came out" from a
    /// false "no networks" into an honest failure state.</summary>
    public static bool ProviderNeedsAttention(WifiScanStatusDto status) =>
        string.Equals(status?.Status, "Unavailable", StringComparison.OrdinalIgnoreCase)
        || string.Equals(status?.Status, "Degraded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null status reports "Not connected" here, unlike Summary, which reports "not read yet".
    /// </summary>
    public static string ConnectedSummary(WifiScanStatusDto status)
    {
        var connected = status?.Networks.FirstOrDefault(n => n.Connected);
        return connected is null
            ? "Not connected to a Wi-Fi network."
            : $"Connected: {connected.Ssid} — {connected.SecurityType} ({connected.RiskLevel} risk)";
    }

    /// <summary>
    /// Three states: no status read, status read but never scanned, and a real scan time.
    /// </summary>
    public static string LastScan(WifiScanStatusDto status) => status is not null
        ? status.LastScanUtc is { } last
            ? $"Last scan: {last.LocalDateTime:yyyy-MM-dd HH:mm:ss}"
            : "Last scan: never"
        : NotReadYet;

    /// <summary>
    /// Unknown or null monitoring states produce an empty string so the indicator can be hidden.
    /// </summary>
    public static string Monitoring(WifiScanStatusDto status) => status?.MonitoringState switch
    {
        "Active"      => "Monitoring: Active",
        "Unavailable" => "Monitoring: Unavailable",
        "Disabled"    => "Monitoring: Disabled",
        _             => string.Empty,
    };

    /// <summary>True when the status pane should use caution tone for the monitoring indicator.</summary>
    public static bool MonitoringNeedsAttention(WifiScanStatusDto status) =>
        string.Equals(status?.MonitoringState, "Unavailable", StringComparison.OrdinalIgnoreCase);

    /// <summary>A network the provider couldn't assess (Unknown security) must be verified, never
    /// shown with confident "this network is secure" copy.</summary>
    public static string Recommendation(WifiNetworkDto network)
    {
        // Unlike the other helpers, a null network throws rather than returning empty text.
        ArgumentNullException.ThrowIfNull(network);
        // Ordinal comparison: only the exact value "Unknown" triggers the override.
        return string.Equals(network.SecurityType, "Unknown", StringComparison.Ordinal)
            ? UnknownRecommendation
            : network.Recommendation;
    }
}
