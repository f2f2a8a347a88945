using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment;

/// <summary>
/// Flags installed browsers that are well behind current releases. Uses a curated
/// per-browser "last healthy" major-version floor: a browser whose major version is
/// older than its floor has fallen far out of support and is missing many security
/// fixes. This intentionally does NOT nag every still-supported browser between the
/// floor and the latest release.
/// </summary>
public sealed class BrowserSecurityFindingGenerator : IFindingGenerator
{
    public string Id
    {
        get
        {
            return "browser";
        }
    }

    /// <summary>
    /// Matching is by substring in array order and the first match wins. Any name containing "edge"
    /// or "chrome" takes those floors, so more specific names need to come before broader ones. A
    /// floor of 1 flags only a major version of 0.
    /// </summary>
    private static readonly (string Match, int Floor)[] Floors = new[]
    {
        ("chrome", 110),
        ("edge", 110),
        ("firefox", 115),
        ("opera", 95),
        ("brave", 1),
    };

    public Task<IReadOnlyList<VulnerabilityFinding>> GenerateAsync(VulnAssessmentContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        List<VulnerabilityFinding> findings = new();

        foreach (BrowserInfo browser in context.Inventory.Browsers)
        {
            // Browsers whose version has no parseable major are skipped instead of being flagged.
            if (!TryGetMajor(browser.Version, out int major))
            {
                continue;
            }
            int? floor = MatchFloor(browser.Name);
            // Unknown browsers and those at or above their floor produce nothing. For example,
            // Firefox 114 is flagged and 115 is not.
            if (floor is null || major >= floor.Value)
            {
                continue;
            }
            findings.Add(new VulnerabilityFinding(
                $"browser.outdated.{Normalize(browser.Name)}",
                $"{browser.Name} is significantly outdated",
                VulnFindingSeverity.Low,
                VulnFindingCategory.OutdatedSoftware,
                $"{browser.Name} {browser.Version} is well behind current releases and is missing many security fixes.",
                $"Update {browser.Name} to the latest version.",
                $"Detected version {browser.Version}"));
        }

        return Task.FromResult<IReadOnlyList<VulnerabilityFinding>>(findings);
    }

    private static int? MatchFloor(string name)
    {
        foreach ((string match, int floor) in Floors)
        {
            if (name.Contains(match, StringComparison.OrdinalIgnoreCase))
            {
                return floor;
            }
        }
        return null;
    }

    private static bool TryGetMajor(string version, out int major)
    {
        major = 0;
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }
        // Only the text before the first dot is parsed, so "118.0.5993" gives 118 and "v118"
        // fails.
        int dot = version.IndexOf('.');
        string head = dot >= 0 ? version[..dot] : version;
        return int.TryParse(head.Trim(), out major);
    }

    private static string Normalize(string name)
    {
        return new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
