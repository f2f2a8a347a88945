namespace LanteLin.Core.Wifi;

/// <summary>Security of a Wi-Fi network, weakest first. <c>Enterprise</c> is another name for <see cref="WpaEnterprise"/>.</summary>
public enum WifiSecurityType
{
    Unknown,
    Open,
    Wep,
    WpaPersonal,
    Wpa2Personal,
    Wpa3Personal,
    WpaEnterprise,
    Enterprise = WpaEnterprise,
}

/// <summary>Whether the Wi-Fi provider could be read.</summary>
public enum WifiProviderStatus
{
    Available,
    Unavailable,
}

/// <summary>Kind of difference between two Wi-Fi scans.</summary>
public enum WifiChangeType
{
    NewNetwork,
    SecurityWeakened,
    RemovedNetwork,
    ConnectedChanged,
}

/// <summary>State of the live Wi-Fi monitor.</summary>
public enum WifiMonitoringState
{
    Unknown,
    Active,
    MonitoringDegraded,
}
