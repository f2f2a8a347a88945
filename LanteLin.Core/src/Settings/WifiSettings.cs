/*
 * Immutable Wi-Fi monitor options: off by default, with a 300-second interval.
 */
namespace LanteLin.Core.Settings;

/// <summary>
/// Monitor Wi-Fi.
/// </summary>
public sealed record WifiSettings
{
    public bool MonitoringEnabled { get; init; }
    public int MonitoringIntervalSeconds { get; init; } = 300;
}
