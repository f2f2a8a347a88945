/*
 * Immutable real-time protection options; protection is on by default, while its auto-quarantine
 * is off.
 */
namespace LanteLin.Core.Settings;

/// <summary>
/// Parametry ochrony w czasie rzeczywistym.
/// </summary>
public sealed record RealtimeSettings
{
    public bool RealtimeEnabled { get; init; } = true;
    public bool RealtimeAutoQuarantineEnabled { get; init; }
    public IReadOnlyList<string> WatchedFolders { get; init; } = SettingsDefaults.DefaultWatchedFolders();
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> ExcludedFolders { get; init; } = [];
}
