using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.Tamper;

/// <summary>
/// Persists the self-tamper reference-fingerprint set as the local <c>tamper_baseline.json</c> artifact
/// (REQ-SEC-TAMPER-003). The store does the minimal file I/O (atomic tmp→<c>File.Move(overwrite:true)</c>
/// replace); the composition root chooses the path.
/// </summary>
public sealed class TamperBaselineStore
{
    /// <summary>
    /// Enums are written as strings, so reordering enum members does not reinterpret stored
    /// baselines. Renaming a member, though, makes older files fail to load as Corrupt.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;

    public TamperBaselineStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Baseline file path is required.", nameof(filePath));
        // The path is resolved once at construction, so a later change of current directory does
        // not move the artifact.
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>The full path of the baseline artifact.</summary>
    public string Location => _filePath;

    /// <summary>
    /// Read the artifact (REQ-SEC-TAMPER-003). Distinguishes the first run (<see cref="TamperBaselineLoadStatus.Missing"/>,
    /// no entries) from a damaged file (<see cref="TamperBaselineLoadStatus.Corrupt"/>, no entries) and a good load
    /// (<see cref="TamperBaselineLoadStatus.Loaded"/>).
    /// </summary>
    public TamperBaselineLoad Load()
    {
        if (!File.Exists(_filePath))
            return new TamperBaselineLoad(null, TamperBaselineLoadStatus.Missing);
        try
        {
            // Any exception is reported as Corrupt, including an I/O error or a denied read, not
            // only bad JSON.
            var records = JsonSerializer.Deserialize<List<TamperAssetFingerprint>>(File.ReadAllText(_filePath), JsonOptions);
            // A file containing the JSON literal null deserializes to null and counts as Corrupt,
            // not as an empty baseline.
            return records is null
                ? new TamperBaselineLoad(null, TamperBaselineLoadStatus.Corrupt)
                : new TamperBaselineLoad(records, TamperBaselineLoadStatus.Loaded);
        }
        catch
        {
            return new TamperBaselineLoad(null, TamperBaselineLoadStatus.Corrupt);
        }
    }

    /// <summary>
    /// Atomically persist the fingerprints — write to a tmp name then <c>File.Move(overwrite:true)</c> replace
    /// the target, so a concurrent/interrupted save can never expose a half-written baseline that would read as
    /// a false tamper.
    /// </summary>
    public void Save(IReadOnlyList<TamperAssetFingerprint> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // A unique temp name keeps concurrent saves from writing to the same temp file; the last
        // Move wins. If the write throws, the temp file is left behind.
        var tmp = _filePath + ".tmp-" + Guid.NewGuid().ToString("N");
        // The write goes to the temp file in the same folder, so the following Move is a
        // same-volume rename.
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries, JsonOptions));
        File.Move(tmp, _filePath, overwrite: true);
    }
}
