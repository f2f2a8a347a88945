using System.IO;
using System.Reflection;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// Public Suffix List matcher (ICANN and private rules), loadable without network
/// or file access. `Bundled` parses the copy embedded in this assembly; `FromText`
/// accepts the standard PSL text.
/// </summary>
public sealed class PublicSuffixList : IPublicSuffixList
{
    /// <summary>
    /// Rules are stored lowercased with any leading `*.` or `!` stripped, so all three sets hold
    /// bare dotted names.
    /// </summary>
    private readonly HashSet<string> _rules;
    private readonly HashSet<string> _wildcards;
    private readonly HashSet<string> _exceptions;

    private PublicSuffixList(HashSet<string> rules, HashSet<string> wildcards, HashSet<string> exceptions)
    {
        _rules = rules;
        _wildcards = wildcards;
        _exceptions = exceptions;
    }

    public static PublicSuffixList Bundled => BundledLazy.Value;

    public static PublicSuffixList FromText(string text)
    {
        var rules = new HashSet<string>(StringComparer.Ordinal);
        var wildcards = new HashSet<string>(StringComparer.Ordinal);
        var exceptions = new HashSet<string>(StringComparer.Ordinal);

        if (!string.IsNullOrEmpty(text))
        {
            using var reader = new StringReader(text);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
                    continue;

                // Rules may carry a trailing comment after whitespace.
                var spaceAt = trimmed.IndexOf(' ');
                // Lowercased so the Ordinal sets match the lowercased labels that Lookup builds.
                var rule = (spaceAt > 0 ? trimmed[..spaceAt] : trimmed).ToLowerInvariant();

                if (rule.StartsWith('!'))
                    exceptions.Add(rule[1..]);
                else if (rule.StartsWith("*.", StringComparison.Ordinal))
                    wildcards.Add(rule[2..]);
                else
                    rules.Add(rule);
            }
        }

        return new PublicSuffixList(rules, wildcards, exceptions);
    }

    /// <summary>
    /// Split a hostname into suffix / registrable domain / owner label / subdomains.
    /// Normalises case and trailing dots; lookups against the suffix list are ASCII.
    /// </summary>
    public DomainInfo Lookup(string host)
    {
        // Empty labels are dropped, so `a..b.` splits to `a`, `b`.
        var labels = (host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant()
            .Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length == 0)
            return DomainInfo.None;

        var suffixLength = PublicSuffixLength(labels);
        if (suffixLength >= labels.Length)
        {
            // The host is itself a public suffix (e.g. "co.uk").
            return new DomainInfo(string.Join('.', labels), null, null, Array.Empty<string>());
        }

        // Worked example: `a.b.example.co.uk` has 5 labels and suffix length 2, so suffixStart is
        // 2, giving registrable `example.co.uk`, owner `example` and subdomains `a`, `b`.
        var suffixStart = labels.Length - suffixLength - 1;
        var registrable = string.Join('.', labels[suffixStart..]);
        var suffix = string.Join('.', labels[(suffixStart + 1)..]);
        var subdomains = suffixStart > 0 ? labels[..suffixStart] : Array.Empty<string>();

        return new DomainInfo(suffix, registrable, labels[suffixStart], subdomains);
    }

    private int PublicSuffixLength(string[] labels)
    {
        // Exception rules win outright: `!city.kawasaki.jp` keeps `city.kawasaki.jp`
        // the registrable domain beneath the `*.kawasaki.jp` wildcard.
        for (var i = 0; i < labels.Length; i++)
        {
            if (_exceptions.Contains(string.Join('.', labels[i..])))
                return labels.Length - i - 1;
        }

        // The longest match wins across both plain and wildcard rules.
        var best = 0;
        for (var i = 0; i < labels.Length; i++)
        {
            var labelCount = labels.Length - i;
            if (_rules.Contains(string.Join('.', labels[i..])) && labelCount > best)
                best = labelCount;

            // `*.x` makes the next label down the suffix (needs one label below it).
            if (i + 1 < labels.Length && _wildcards.Contains(string.Join('.', labels[(i + 1)..]))
                    && labelCount > best)
            {
                // For `a.b.kawasaki.jp` under `*.kawasaki.jp`, i = 1 gives labelCount 3, so
                // `b.kawasaki.jp` becomes the suffix.
                best = labelCount;
            }
        }

        // No matching rule: PSL fallback is the single rightmost label.
        return best == 0 ? 1 : best;
    }

    private static PublicSuffixList LoadBundled()
    {
        // Any load failure yields an empty list, under which every host falls back to a one-label
        // suffix.
        try
        {
            var assembly = typeof(PublicSuffixList).Assembly;
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("public_suffix_list.dat", StringComparison.OrdinalIgnoreCase));
            if (resourceName is null)
                return FromText(string.Empty);

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
                return FromText(string.Empty);

            using var reader = new StreamReader(stream);
            return FromText(reader.ReadToEnd());
        }
        catch
        {
            return FromText(string.Empty);
        }
    }

    /// <summary>
    /// Lazy's default mode parses the embedded list once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<PublicSuffixList> BundledLazy = new(LoadBundled);
}
