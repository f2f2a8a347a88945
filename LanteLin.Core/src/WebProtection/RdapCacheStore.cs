/*
 * Keeps RDAP results in a dictionary keyed by domain string that is loaded from one JSON file on
 * the first TryGet or Put and rewritten in full after each Put. Both public methods take the same
 * lock, call EnsureLoaded first, and swallow every exception, so callers see a miss or a dropped
 * write instead of an error. Expiry is decided at read time from the clock and TTL the caller
 * passes in. Expired entries are not removed; they stay in the file until a later Put for that
 * domain overwrites them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// File-backed cache of successful RDAP lookups (domain age changes slowly, so a
/// two-week TTL is the intended horizon). Failure placeholders are never cached.
/// Concurrency: a lock around load/save.
/// </summary>
public sealed class RdapCacheStore
{
    /// <summary>
    /// The string enum converter stores RdapLookupStatus by name, so the file reads back by name
    /// rather than by numeric value.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _gate = new();
    private readonly string _filePath;
    /// <summary>
    /// Null until the first EnsureLoaded and never null afterwards, which is why TryGet and Put use
    /// the null-forgiving operator after calling it.
    /// </summary>
    private Dictionary<string, CacheEntry>? _entries;

    public RdapCacheStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Cache file path is required.", nameof(filePath));
        // Resolved once here, so a later change of working directory does not move the cache file.
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>A cached, non-expired result for <paramref name="domain"/>, or null.</summary>
    public RdapDomainInfo? TryGet(string domain, DateTimeOffset nowUtc, TimeSpan ttl)
    {
        try
        {
            lock (_gate)
            {
                EnsureLoaded();
                // Keys use the default ordinal, case-sensitive comparer, so callers must normalise
                // domains themselves. The check is strictly less-than: with a 14-day TTL, an entry
                // fetched 10 days ago hits and one fetched exactly 14 days ago misses.
                if (_entries!.TryGetValue(domain, out var entry) && nowUtc - entry.FetchedUtc < ttl)
                {
                    // A null Statuses array read from the file comes back as an empty array.
                    return new RdapDomainInfo(entry.Status, entry.CreationDateUtc, entry.Registrar,
                        entry.Statuses ?? Array.Empty<string>(), entry.Detail);
                }
            }
        }
        catch
        {
            // Swallow and miss: the cache must never fail a lookup.
        }

        return null;
    }

    public void Put(string domain, RdapDomainInfo info, DateTimeOffset nowUtc)
    {
        try
        {
            lock (_gate)
            {
                EnsureLoaded();
                // Overwrites any earlier entry for the domain. Put stores whatever status it is
                // given, so the caller decides which results are cacheable.
                _entries![domain] = new CacheEntry
                {
                    FetchedUtc = nowUtc,
                    Status = info.Status,
                    CreationDateUtc = info.CreationDateUtc,
                    Registrar = info.Registrar,
                    Statuses = info.DomainStatuses?.ToArray() ?? Array.Empty<string>(),
                    Detail = info.Detail
                };
                // Written while the lock is held, so two Puts cannot interleave file writes. If
                // the write throws, the entry stays in memory and later TryGet calls still hit it.
                Save();
            }
        }
        catch
        {
            // Swallow: dropping a cache write only costs a re-lookup later.
        }
    }

    private void EnsureLoaded()
    {
        // Loads at most once per instance; edits made to the file from outside are not seen
        // afterwards.
        if (_entries is not null)
            return;

        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                // A file whose JSON is the literal null deserialises to null and becomes an empty
                // dictionary.
                _entries = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(json, Json)
                    ?? new Dictionary<string, CacheEntry>();
            }
            else
            {
                _entries = new Dictionary<string, CacheEntry>();
            }
        }
        catch
        {
            // An unreadable or malformed file starts the cache empty, and the next Put replaces it
            // with only the new entries.
            _entries = new Dictionary<string, CacheEntry>();
        }
    }

    private void Save()
    {
        // The directory is created first so the first Put succeeds when the cache folder does not
        // exist yet.
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(_entries, Json));
    }

    /// <summary>
    /// Mutable with a parameterless constructor so System.Text.Json can round-trip it. FetchedUtc
    /// is the field expiry is measured from.
    /// </summary>
    private sealed class CacheEntry
    {
        public DateTimeOffset FetchedUtc { get; set; }
        public RdapLookupStatus Status { get; set; }
        public DateTimeOffset? CreationDateUtc { get; set; }
        public string? Registrar { get; set; }
        public string[]? Statuses { get; set; }
        public string? Detail { get; set; }
    }
}
