/*
 * Holds two normalised domain sets, one of known-good registrable domains and one of dynamic-DNS
 * suffixes, and answers membership questions against them. The shared bundled instance is built
 * once from two embedded JSON resources, FromData builds one from supplied entries, and
 * Unavailable is an empty placeholder. Both sets go through the same normalisation, and Status
 * reflects how many of the two ended up non-empty. Instances do not change after construction.
 */
using System.Reflection;
using System.Text.Json;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// Curated lists packaged with LanteLin: domains that are widely known to be
/// legitimate (used to support trust reputation) and registry providers that are
/// frequently abused (used to increase scrutiny) — e.g. dynamic-DNS hosts. Loaded
/// lazily from embedded resources derived from MISP warninglists.
/// </summary>
public sealed class WarninglistSet
{
    /// <summary>
    /// In its default mode, Lazy runs LoadBundled once, on the first access to Bundled, even when
    /// callers arrive concurrently, and every later access gets the same instance.
    /// </summary>
    private static readonly Lazy<WarninglistSet> BundledLazy = new(LoadBundled);

    public static WarninglistSet Bundled
    {
        get
        {
            return BundledLazy.Value;
        }
    }

    /// <summary>
    /// Available when both sets have entries, Degraded when only one does, and Unavailable when
    /// neither does.
    /// </summary>
    public UrlProviderStatus Status { get; }

    /// <summary>
    /// Entries are stored lowercased and compared ordinally, so lookups must pass lowercase text.
    /// </summary>
    private readonly IReadOnlySet<string> _knownGood;
    private readonly IReadOnlySet<string> _dynamicDns;

    private WarninglistSet(IReadOnlySet<string> knownGood, IReadOnlySet<string> dynamicDns, UrlProviderStatus status)
    {
        _knownGood = knownGood;
        _dynamicDns = dynamicDns;
        Status = status;
    }

    private static WarninglistSet LoadBundled()
    {
        // A missing resource, a missing property or a load failure yields an empty list, which
        // lowers Status instead of throwing.
        IReadOnlyList<string> knownGood = LoadJsonArray("known-good-domains.json", "domains");
        IReadOnlyList<string> dynamicDns = LoadJsonArray("misp-dynamic-dns.json", "list");

        HashSet<string> knownGoodSet = Normalize(knownGood);
        HashSet<string> dynamicDnsSet = NormalizeDynamicDns(dynamicDns);

        return new WarninglistSet(knownGoodSet, dynamicDnsSet, DeriveStatus(knownGoodSet.Count > 0, dynamicDnsSet.Count > 0));
    }

    private static UrlProviderStatus DeriveStatus(bool knownGoodLoaded, bool dynamicDnsLoaded)
    {
        if (knownGoodLoaded && dynamicDnsLoaded)
        {
            return UrlProviderStatus.Available;
        }
        if (knownGoodLoaded || dynamicDnsLoaded)
        {
            return UrlProviderStatus.Degraded;
        }
        return UrlProviderStatus.Unavailable;
    }

    private static HashSet<string> Normalize(IEnumerable<string>? entries)
    {
        HashSet<string> set = new(StringComparer.Ordinal);
        if (entries is null)
        {
            return set;
        }
        foreach (string raw in entries)
        {
            // Trims whitespace, strips every leading and trailing dot and lowercases, so '
            // .Example.COM. ' becomes 'example.com'; null or empty results are skipped, and
            // duplicates collapse in the set.
            string? trimmed = raw?.Trim().TrimStart('.').TrimEnd('.').ToLowerInvariant();
            if (!string.IsNullOrEmpty(trimmed))
            {
                set.Add(trimmed);
            }
        }
        return set;
    }

    private static HashSet<string> NormalizeDynamicDns(IEnumerable<string>? entries)
    {
        return Normalize(entries);
    }

    private static IReadOnlyList<string> LoadJsonArray(string resourceSuffix, string arrayProperty)
    {
        try
        {
            Assembly assembly = typeof(WarninglistSet).Assembly;
            // The match is by suffix and ignores case because manifest resource names carry a
            // namespace prefix; if several names end the same way, the first one wins.
            string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName is null)
            {
                return Array.Empty<string>();
            }
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null) return Array.Empty<string>();
            using JsonDocument document = JsonDocument.Parse(stream);
            // The named property must hold an array, or the list is empty; a root that is not an
            // object makes TryGetProperty throw, which is caught below.
            if (!document.RootElement.TryGetProperty(arrayProperty, out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }
            List<string> list = new List<string>(element.GetArrayLength());
            foreach (JsonElement item in element.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string? value = item.GetString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        list.Add(value);
                    }
                }
            }
            return list;
        }
        catch
        {
            // Any exception, such as malformed JSON, is swallowed and reported as an empty list.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// An empty warninglist set whose status is unavailable (used when nothing is loaded).
    /// </summary>
    public static WarninglistSet Unavailable { get; } = new WarninglistSet(new HashSet<string>(), new HashSet<string>(), UrlProviderStatus.Unavailable);

    public bool IsKnownGood(string? registrableDomain)
    {
        // No lowercasing or trimming is applied here, so the argument must already be in
        // normalised form.
        return registrableDomain is not null && _knownGood.Contains(registrableDomain);
    }

    /// <summary>
    /// Whether <paramref name="host"/> (or any registrable parent of it) belongs to a
    /// curated dynamic-DNS / dual-use hosting provider.
    /// </summary>
    public bool IsDynamicDns(string? host)
    {
        if (string.IsNullOrEmpty(host) || _dynamicDns.Count == 0)
        {
            return false;
        }
        string[] parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Tests the whole host and then each shorter suffix, stopping at the first hit: for
        // 'x.y.example.net' it checks 'x.y.example.net', 'y.example.net', 'example.net' and 'net'.
        // Empty labels were dropped by the split.
        for (int start = 0; start < parts.Length; start++)
        {
            string suffix = string.Join('.', parts[start..]);
            if (_dynamicDns.Contains(suffix))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a set from explicit entries. Both providers share the
    /// same normalisation rules.
    /// </summary>
    public static WarninglistSet FromData(IEnumerable<string> knownGood, IEnumerable<string> dynamicDns)
    {
        // Status is derived from the normalised counts, so input that is empty or normalises to
        // nothing gives Unavailable.
        HashSet<string> knownGoodSet = Normalize(knownGood);
        HashSet<string> dynamicDnsSet = NormalizeDynamicDns(dynamicDns);
        return new WarninglistSet(knownGoodSet, dynamicDnsSet, DeriveStatus(knownGoodSet.Count > 0, dynamicDnsSet.Count > 0));
    }
}
