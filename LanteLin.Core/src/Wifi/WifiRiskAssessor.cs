namespace LanteLin.Core.Wifi;

/// <summary>Rates one Wi-Fi network by its security type. Pure and deterministic.</summary>
public static class WifiRiskAssessor
{
    public static WifiRiskAssessment Assess(WifiNetwork network)
    {
        ArgumentNullException.ThrowIfNull(network);
        return network.Security switch
        {
            WifiSecurityType.Open => new WifiRiskAssessment(
                WifiRiskLevel.Danger,
                "Open network: traffic is not encrypted and can be read by anyone nearby.",
                "Avoid this network, or use a VPN and HTTPS-only sites."),
            WifiSecurityType.Wep => new WifiRiskAssessment(
                WifiRiskLevel.Danger,
                "WEP encryption is broken and can be cracked in minutes.",
                "Avoid this network; ask the owner to switch to WPA2 or WPA3."),
            WifiSecurityType.WpaPersonal => new WifiRiskAssessment(
                WifiRiskLevel.Warning,
                "WPA (first generation) is outdated and weak.",
                "Prefer a WPA2 or WPA3 network."),
            WifiSecurityType.Wpa2Personal => new WifiRiskAssessment(
                WifiRiskLevel.Safe,
                "WPA2 encryption.",
                "No action needed; WPA3 is stronger where available."),
            WifiSecurityType.Wpa3Personal or WifiSecurityType.WpaEnterprise => new WifiRiskAssessment(
                WifiRiskLevel.Safe,
                "Strong encryption.",
                "No action needed."),
            _ => new WifiRiskAssessment(
                WifiRiskLevel.Caution,
                "The security of this network could not be determined.",
                "Connect only if you trust this network."),
        };
    }
}
