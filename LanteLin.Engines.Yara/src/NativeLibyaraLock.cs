using System.Text.Json;

namespace LanteLin.Engines.Yara;

/// <summary>
/// Lock descriptor for the native <c>libyara.dll</c>: the expected version,
/// SHA256 and path relative to the native output directory.
/// </summary>
public sealed record NativeLibyaraLock
{
    /// <summary>
    /// The parameter names match the JSON property names, and the serializer uses this constructor
    /// for deserialization.
    /// </summary>
    public NativeLibyaraLock(string Version, string Sha256, string Path)
    {
        this.Version = Version;
        this.Sha256 = Sha256;
        this.Path = Path;
    }

    /// <summary>Expected libyara version.</summary>
    public string Version { get; init; }

    /// <summary>Expected libyara.dll SHA256 (hex).</summary>
    public string Sha256 { get; init; }

    /// <summary>Path of libyara.dll relative to the native output directory.</summary>
    public string Path { get; init; }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Tolerant load: a missing/invalid descriptor means "not authorized", never a crash.</summary>
    public static NativeLibyaraLock? TryLoad(string lockFilePath)
    {
        try
        {
            if (!File.Exists(lockFilePath))
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<NativeLibyaraLock>(File.ReadAllText(lockFilePath), Options);
            // A blank hash or path counts as invalid; Version may be blank, because nothing
            // downstream rejects it.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Sha256) || string.IsNullOrWhiteSpace(parsed.Path))
            {
                return null;
            }

            return parsed;
        }
        catch
        {
            return null;
        }
    }
}
