using System.Security.Cryptography;
using System.Text;

namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>
/// Raw feed answers cached as files under one folder, one file per key, fresh while younger than
/// the store's lifetime. Best-effort: a read or write failure counts as a cache miss.
/// </summary>
public abstract class FeedCacheStore
{
    private readonly string _directory;
    private readonly TimeSpan _lifetime;

    protected FeedCacheStore(string directory, TimeSpan lifetime)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Cache directory is required.", nameof(directory));
        _directory = Path.GetFullPath(directory);
        _lifetime = lifetime;
    }

    /// <summary>The cached text for a key, or null when absent, stale or unreadable.</summary>
    public string? Read(string key, DateTimeOffset nowUtc)
    {
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return null;
            var age = nowUtc - new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            return age > _lifetime ? null : File.ReadAllText(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Stores the text for a key (atomic replace).</summary>
    public void Write(string key, string text)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var path = PathFor(key);
            var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best-effort cache write.
        }
    }

    // Keys may hold characters a file name cannot, so the file is named by the key's hash.
    private string PathFor(string key) =>
        Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32] + ".json");
}

/// <summary>NVD CVE answers per product, fresh for a day.</summary>
public sealed class NvdCacheStore(string directory) : FeedCacheStore(directory, TimeSpan.FromDays(1));

/// <summary>The CISA KEV catalog, fresh for a day.</summary>
public sealed class KevCacheStore(string directory) : FeedCacheStore(directory, TimeSpan.FromDays(1));

/// <summary>OSV answers per package version, fresh for a day.</summary>
public sealed class OsvCacheStore(string directory) : FeedCacheStore(directory, TimeSpan.FromDays(1));
