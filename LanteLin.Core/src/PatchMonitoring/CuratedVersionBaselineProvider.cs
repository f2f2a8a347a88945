/*
 * Supplies recommended versions from a fixed in-code table, matched against installed app names by
 * substring. Each matched app gets the table's version, stamped with the fixed as-of time and this
 * provider's name. The result always reports the provider as available, even when nothing matched.
 */
namespace LanteLin.Core.PatchMonitoring;

public sealed class CuratedVersionBaselineProvider : IRecommendedVersionProvider
{
    public static readonly DateTimeOffset BaselineAsOf = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Entries are searched in this order and the first key found in the lowercased app name wins,
    /// so a name containing two keys takes the earlier entry's version. Keys must stay lowercase
    /// because the match is ordinal.
    /// </summary>
    private static readonly IReadOnlyList<(string Match, string Recommended)> Catalog = new[]
    {
        ("google chrome", "126.0"),
        ("mozilla firefox", "127.0"),
        ("microsoft edge", "126.0"),
        ("7-zip", "24.06"),
        ("notepad++", "8.6.9"),
        ("vlc media player", "3.0.21"),
        ("node.js", "20.15"),
        ("git", "2.45"),
        ("putty", "0.81"),
        ("filezilla", "3.67"),
        ("libreoffice", "24.2.4"),
        ("zoom", "6.0"),
        ("wireshark", "4.2.5"),
    };

    public string Name => "curated-baseline";

    public Task<RecommendedVersionResult> GetRecommendedAsync(
        IReadOnlyList<InstalledApp> apps, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(apps);

        var map = new Dictionary<string, RecommendedVersion>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in apps)
        {
            var match = Match(app.Name);
            if (match is not null) map[app.Name] = match;
        }

        return Task.FromResult(new RecommendedVersionResult(PatchProviderStatus.Available, map));
    }

    private RecommendedVersion? Match(string appName)
    {
        if (string.IsNullOrWhiteSpace(appName)) return null;
        var lower = appName.ToLowerInvariant();
        foreach (var (match, recommended) in Catalog)
        {
            if (lower.Contains(match, StringComparison.Ordinal))
                return new RecommendedVersion(recommended, BaselineAsOf, Name);
        }
        return null;
    }
}
