namespace LanteLin.Core.Settings;

/// <summary>
/// What a settings load or save produced: the validated settings, whether defaults stand in for a
/// missing or invalid file, where they came from, and the values validation had to change.
/// </summary>
public sealed record SettingsSnapshot(
    AppSettings Settings,
    bool UsedDefaults,
    string Source,
    IReadOnlyList<string> Adjustments);

/// <summary>Service-owned persistence of <see cref="AppSettings"/>.</summary>
public interface ISettingsStore
{
    /// <summary>Loads the settings; a missing or invalid file gives validated defaults.</summary>
    Task<SettingsSnapshot> LoadAsync(CancellationToken cancellationToken);

    /// <summary>Validates and persists the settings, returning what was written.</summary>
    Task<SettingsSnapshot> SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}
