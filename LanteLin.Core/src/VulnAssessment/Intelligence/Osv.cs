/*
 * Looks up developer packages in OSV, one query per package version. The provider walks the
 * inventory and maps each ecosystem to OSV's name. It skips packages OSV does not cover or that
 * lack a version, then takes the answer from the daily cache or from a POST on a miss. Each answer
 * is parsed into one finding per advisory. The counts of packages asked and failed decide whether
 * the status is Ok, Degraded or Error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>Queries the OSV.dev API for the advisories of one package version.</summary>
public sealed class OsvHttpClient
{
    public const string QueryUrl = "https://api.osv.dev/v1/query";

    private readonly HttpClient _http;

    public OsvHttpClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>Returns the raw JSON answer (<c>{"vulns":[...]}</c>, or <c>{}</c> when none).</summary>
    public async Task<string> QueryAsync(string ecosystem, string name, string version, CancellationToken cancellationToken)
    {
        // PostAsJsonAsync serializes this anonymous object with web defaults, giving camelCase
        // "version" and "package" with "name" and "ecosystem" inside.
        var body = new { version, package = new { name, ecosystem } };
        using var response = await _http.PostAsJsonAsync(QueryUrl, body, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Advisories for developer packages (npm, PyPI, NuGet) from OSV. Each package version is asked
/// once a day (cached); a failed lookup degrades the status and skips that package.
/// </summary>
public sealed class OsvVulnerabilityProvider : IVulnerabilityIntelligenceProvider
{
    private readonly OsvHttpClient _client;
    private readonly OsvCacheStore _cache;
    private readonly Func<DateTimeOffset> _nowUtc;

    public OsvVulnerabilityProvider(OsvHttpClient client, OsvCacheStore cache, Func<DateTimeOffset>? nowUtc = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public string Id => "osv";

    /// <summary>OSV's name for the inventory's ecosystem (npm, pypi, nuget), or null when not covered.</summary>
    public static string? ToOsvEcosystem(string? ecosystem) => ecosystem?.ToLowerInvariant() switch
    {
        "npm" => "npm",
        "pypi" or "pip" => "PyPI",
        "nuget" => "NuGet",
        _ => null,
    };

    public async Task<IntelligenceResult> QueryAsync(SystemInventory inventory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        var findings = new List<VulnerabilityFinding>();
        int asked = 0, failed = 0;
        foreach (var package in inventory.Packages)
        {
            var ecosystem = ToOsvEcosystem(package.Ecosystem);
            // Skipped packages are not counted as asked, so they never move the status toward
            // Degraded or Error.
            if (ecosystem is null || string.IsNullOrWhiteSpace(package.Version)) continue;
            asked++;
            var key = $"{ecosystem}:{package.Name}@{package.Version}";
            string json;
            try
            {
                var cached = _cache.Read(key, _nowUtc());
                json = cached ?? await _client.QueryAsync(ecosystem, package.Name, package.Version, cancellationToken).ConfigureAwait(false);
                // Only a fresh answer is written back. A cache hit leaves the file's write time,
                // and so its freshness window, unchanged.
                if (cached is null) _cache.Write(key, json);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed lookup adds no findings for that package, and the loop goes on with the
                // next one.
                failed++;
                continue;
            }

            findings.AddRange(Parse(json, package));
        }

        // Examples: 2 failures of 5 asked gives Degraded, 3 of 3 gives Error, and 0 asked gives
        // Ok. A checked-at time is set only when nothing failed.
        var state = failed == 0 ? VulnProviderState.Ok : failed < asked ? VulnProviderState.Degraded : VulnProviderState.Error;
        return new IntelligenceResult(findings, new VulnProviderStatus(Id, state.ToString(),
            failed == 0 ? null : $"{failed} package(s) could not be looked up in OSV.", failed == 0 ? _nowUtc() : null));
    }

    /// <summary>One finding per advisory; the CVE id comes from the advisory id or its aliases.</summary>
    public static IReadOnlyList<VulnerabilityFinding> Parse(string json, InstalledPackage package)
    {
        using var doc = JsonDocument.Parse(json);
        var result = new List<VulnerabilityFinding>();
        // OSV answers {} when there are no advisories. A missing "vulns" property therefore yields
        // an empty list.
        if (!doc.RootElement.TryGetProperty("vulns", out var vulns)) return result;
        foreach (var v in vulns.EnumerateArray())
        {
            // An advisory without an id becomes "unknown" in both the finding id and the title.
            var id = v.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "unknown" : "unknown";
            // Aliases are searched only when the id itself is not a CVE. The first alias starting
            // with "CVE-" wins, and if none does the CVE stays null.
            var cve = id.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) ? id : null;
            if (cve is null && v.TryGetProperty("aliases", out var aliases))
                cve = aliases.EnumerateArray().Select(a => a.GetString()).FirstOrDefault(a => a?.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) == true);
            var summary = v.TryGetProperty("summary", out var s) ? s.GetString() : null;
            var severity = v.TryGetProperty("database_specific", out var db) && db.TryGetProperty("severity", out var sev) ? sev.GetString() : null;
            // The finding id joins the advisory id with the inventory's own ecosystem string and
            // the package name, not the version.
            result.Add(new VulnerabilityFinding(
                $"osv:{id}:{package.Ecosystem}:{package.Name}",
                $"{id} in {package.Name} {package.Version}",
                NvdVulnerabilityProvider.ToSeverity(severity),
                VulnFindingCategory.OutdatedSoftware,
                summary,
                $"Update the {package.Ecosystem} package {package.Name} to a fixed version.",
                $"Package: {package.Ecosystem}/{package.Name} {package.Version}",
                cve));
        }

        return result;
    }
}
