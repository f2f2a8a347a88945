namespace LanteLin.Core.Settings;

/// <summary>
/// Tani monitor autorun.
/// </summary>
public sealed record StartupSettings
{
    /// <summary>
    /// Off by default.
    /// </summary>
    public bool MonitoringEnabled { get; init; }
}
