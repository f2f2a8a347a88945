/*
 * Single on/off record for behavior monitoring, off unless explicitly enabled.
 */
namespace LanteLin.Core.Settings;

/// <summary>Behavior Monitor setting.</summary>
public sealed record BehaviorMonitorSettings
{
    public bool Enabled { get; init; } = false;
}
