/*
 * Keeps settings in one JSON file behind a single-slot semaphore, so within one instance a load
 * and a save never run at the same time. LoadAsync returns validated defaults flagged UsedDefaults
 * when the file is absent, fails to parse, comes from a newer schema, or throws an IO or access
 * error. Otherwise it validates what it read and reports the changes. SaveAsync validates first,
 * then writes a .tmp sibling and moves it over the target, and its IO errors reach the caller.
 */
using System.IO;

namespace LanteLin.Core.Settings;

/// <summary>
/// <see cref="ISettingsStore"/> over one JSON file. A missing, unreadable or invalid file, or one
/// written by a newer schema, gives validated defaults (<c>UsedDefaults</c>); saves are written to
/// a temporary file first and then moved over the old one.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _path;
    /// <summary>
    /// Both methods take this gate and release it in finally, so a read or write that throws never
    /// leaves it held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonSettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public async Task<SettingsSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path))
            {
                return Defaults($"{_path} (not found)");
            }

            var parsed = SettingsSerialization.TryDeserialize(
                await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false));
            if (parsed is null)
            {
                return Defaults($"{_path} (invalid)");
            }

            // A newer file is neither validated nor partly used: for example, SchemaVersion 3 read
            // where the current version is 2 yields plain defaults, and Source records both
            // numbers.
            if (parsed.SchemaVersion > SettingsDefaults.SchemaVersion)
            {
                return Defaults($"{_path} (schema {parsed.SchemaVersion} is newer than {SettingsDefaults.SchemaVersion})");
            }

            var validated = SettingsValidator.Validate(parsed, out var adjustments);
            return new SettingsSnapshot(validated, false, _path, adjustments);
        }
        catch (IOException)
        {
            return Defaults($"{_path} (unreadable)");
        }
        catch (UnauthorizedAccessException)
        {
            return Defaults($"{_path} (unreadable)");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SettingsSnapshot> SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // Validation runs before the gate is taken, so callers queue only for the file work. The
        // clamped copy, not the caller's object, is written and returned.
        var validated = SettingsValidator.Validate(settings, out var adjustments);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, SettingsSerialization.Serialize(validated), cancellationToken).ConfigureAwait(false);
            // The full text lands in the temporary file before the move, so a load sees the old
            // file or the new one and never a partial write. The fixed .tmp name is shared by
            // every save of this instance and relies on the gate.
            File.Move(temp, _path, overwrite: true);
            return new SettingsSnapshot(validated, false, _path, adjustments);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static SettingsSnapshot Defaults(string source) =>
        new(SettingsValidator.Validate(SettingsDefaults.Create()), true, source, Array.Empty<string>());
}
