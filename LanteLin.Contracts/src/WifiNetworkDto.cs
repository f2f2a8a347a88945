/*
 * Describes one network by identity, security and signal, plus a risk level, reason and
 * recommendation held as strings.
 */
namespace LanteLin.Contracts;

public sealed record WifiNetworkDto(
    string Ssid,
    string Bssid,
    string SecurityType,
    int SignalQuality,
    bool Connected,
    bool Hidden,
    string RiskLevel,
    string Reason,
    string Recommendation);
