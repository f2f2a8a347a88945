using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteLin.Core.CloudIntelligence.Parental.Providers;

/// <summary>
/// A simple in-memory <see cref="ICategoryCatalog"/> — a read-only dictionary (hostname →
/// category ids) that performs a parent-domain suffix walk for a categorized host (so a subdomain
/// inherits its parent's category set). Pure data + lookup — NO AI, no network, no content
/// inspection.
/// </summary>
public sealed class InMemoryCategoryCatalog : ICategoryCatalog
{
    private readonly Dictionary<string, IReadOnlyList<string>> _map;

    public InMemoryCategoryCatalog(IReadOnlyDictionary<string, IReadOnlyList<string>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Keys and categories are normalized to match lookups; two keys that differ only by case
        // or whitespace make ToDictionary throw.
        _map = entries.ToDictionary(
            kv => kv.Key.Trim().ToLowerInvariant(),
            kv => (IReadOnlyList<string>)kv.Value.Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim().ToLowerInvariant()).Distinct().ToList(),
            StringComparer.Ordinal);
    }

    /// <summary>Number of categorized hosts in this catalog.</summary>
    public int Count => _map.Count;

    /// <inheritdoc />
    public bool TryGetCategories(string host, out IReadOnlyList<string> categories)
    {
        categories = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Lookup walks up the parent domains; e.g. "a.b.example.com" tries "a.b.example.com",
        // "b.example.com", "example.com", then "com" before failing.
        string h = host.Trim().ToLowerInvariant();
        while (true)
        {
            // The most specific match wins; a subdomain entry hides its parent's categories rather
            // than merging with them.
            if (_map.TryGetValue(h, out IReadOnlyList<string>? cats))
            {
                categories = cats;
                return true;
            }
            int dot = h.IndexOf('.');
            if (dot < 0)
            {
                return false;
            }
            h = h.Substring(dot + 1);
        }
    }
}
