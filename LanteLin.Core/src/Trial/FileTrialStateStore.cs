using System.Text.Json;

namespace LanteLin.Core.Trial;

/// <summary>The persisted trial of one product: when it started and whether its notice was dismissed.</summary>
public sealed record TrialState(DateTimeOffset StartedUtc, bool NoticeAcknowledged, string? ProductVersion = null);

/// <summary>
/// JSON file holding one product's <see cref="TrialState"/>. Load returns null only when the file
/// does not exist; a file that cannot be parsed throws <see cref="InvalidDataException"/>, so the
/// caller never mistakes a damaged state for a fresh installation.
/// </summary>
public sealed class FileTrialStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly object _gate = new();

    public FileTrialStateStore(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public TrialState? Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return null;
            try
            {
                return JsonSerializer.Deserialize<TrialState>(File.ReadAllText(_path), Json)
                    ?? throw new InvalidDataException("The trial state is empty.");
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("The trial state could not be read.", ex);
            }
        }
    }

    /// <summary>Atomic replace: a temp file beside the target, then a move over it.</summary>
    public void Save(TrialState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
            File.Move(temp, _path, overwrite: true);
        }
    }
}
