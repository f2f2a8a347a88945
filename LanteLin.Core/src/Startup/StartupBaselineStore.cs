using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.Startup;

/// <summary>
/// Persists the accepted autostart entries as JSON. Saves are atomic (temp file then move), so an
/// interrupted save never leaves a half-written baseline that would read as drift.
/// </summary>
public sealed class StartupBaselineStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;

    public StartupBaselineStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Baseline file path is required.", nameof(filePath));
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>The full path of the baseline file.</summary>
    public string Location => _filePath;

    /// <summary>Reads the baseline: NotFound on first run, Corrupt when the file cannot be read as a list.</summary>
    public BaselineLoad Load()
    {
        if (!File.Exists(_filePath))
            return new BaselineLoad(Array.Empty<AutostartEntry>(), BaselineLoadStatus.NotFound);
        try
        {
            var entries = JsonSerializer.Deserialize<List<AutostartEntry>>(File.ReadAllText(_filePath), JsonOptions);
            return entries is null
                ? new BaselineLoad(Array.Empty<AutostartEntry>(), BaselineLoadStatus.Corrupt)
                : new BaselineLoad(entries, BaselineLoadStatus.Loaded);
        }
        catch
        {
            return new BaselineLoad(Array.Empty<AutostartEntry>(), BaselineLoadStatus.Corrupt);
        }
    }

    /// <summary>Atomically replaces the baseline.</summary>
    public void Save(IReadOnlyList<AutostartEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var tmp = _filePath + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries, JsonOptions));
        File.Move(tmp, _filePath, overwrite: true);
    }

    /// <summary>Removes the baseline so the next scan establishes a new one.</summary>
    public void Delete()
    {
        if (File.Exists(_filePath))
            File.Delete(_filePath);
    }
}
