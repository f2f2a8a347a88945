/*
 * Serves pages of firewall rules from a cached extract. A request takes the gate, reads from the
 * provider only when nothing is cached or Refresh is set, and copies out the cached extract and
 * its scan time. Filtering, paging, the message and the conversion to transfer objects then run
 * outside the gate on that copy. As a result, two requests never read the provider at the same
 * time.
 */
using LanteLin.Contracts;
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Firewall;

/// <summary>
/// The read-only firewall rule browser: keeps the last rule extract, scans on the first request or
/// when asked to refresh, and answers filtered, bounded pages. Program paths are reduced to the
/// file name, so full paths never leave the service.
/// </summary>
public sealed class FirewallRuleQueryService
{
    /// <summary>Largest page a caller can ask for (the provider reads at most this many rules).</summary>
    public const int MaxLimit = 5000;

    private readonly IFirewallRuleProvider _provider;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private FirewallRuleExtract? _last;
    /// <summary>
    /// Time of the last read whose status was not Unavailable. A failed read keeps the previous
    /// time, so a page can show an older scan time next to an Unavailable status.
    /// </summary>
    private DateTimeOffset? _lastScanUtc;

    public FirewallRuleQueryService(IFirewallRuleProvider provider, IServiceLog? log = null, Func<DateTimeOffset>? nowUtc = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Answers one filtered page of rules.</summary>
    public async Task<FirewallRuleSetDto> QueryAsync(GetFirewallRulesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        FirewallRuleExtract extract;
        DateTimeOffset? scannedAt;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_last is null || request.Refresh)
            {
                try
                {
                    _last = await _provider.GetRulesAsync(cancellationToken).ConfigureAwait(false);
                    if (_last.Status != FirewallProviderStatus.Unavailable) _lastScanUtc = _nowUtc();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Warn($"[Firewall] Rule read failed: {ex.Message}");
                    // The failure is cached like any other extract, so later requests without
                    // Refresh get this Unavailable result until a refresh reads the rules again.
                    _last = FirewallRuleExtract.Unavailable("Firewall rules could not be read.");
                }
            }

            extract = _last;
            scannedAt = _lastScanUtc;
        }
        finally
        {
            _gate.Release();
        }

        var matched = extract.Rules.Where(r => Matches(r, request)).ToList();
        var offset = Math.Max(0, request.Offset);
        // Offset -3 becomes 0; Limit 0 becomes 1 and Limit 9000 becomes 5000.
        var limit = Math.Clamp(request.Limit, 1, MaxLimit);
        var page = matched.Skip(offset).Take(limit).Select(ToDto).ToArray();

        // An Unavailable extract uses its own message when it has one. A truncated read reports
        // only how many rules were read, not how many matched.
        var message = extract.Status == FirewallProviderStatus.Unavailable
            ? extract.Message ?? "Firewall rules are unavailable."
            : extract.Truncated
                ? $"Showing the first {extract.Rules.Count} firewall rules; the rest were not read."
                : $"{matched.Count} of {extract.Rules.Count} firewall rules match.";

        // Match count and read count are reported apart from the page. The flag compares page
        // length with the match count, e.g. 12 matches at offset 0 with limit 5 give 5 < 12, true.
        return new FirewallRuleSetDto(
            extract.Status.ToString(),
            page,
            matched.Count,
            extract.Rules.Count,
            extract.Unreadable,
            page.Length < matched.Count,
            offset,
            limit,
            scannedAt,
            message);
    }

    /// <summary>
    /// Filters combine with AND, and a value that does not parse leaves that filter off. So "Any"
    /// or an empty string matches every rule, while "Unknown" parses and keeps only rules whose
    /// direction or action is Unknown.
    /// </summary>
    private static bool Matches(FirewallRuleDetail rule, GetFirewallRulesRequest request)
    {
        // Unknown filter values are ignored rather than rejected; "Any" means no filter.
        if (Enum.TryParse<FirewallRuleDirection>(request.Direction, true, out var direction) && rule.Direction != direction)
            return false;
        if (Enum.TryParse<FirewallAction>(request.Action, true, out var action) && rule.Action != action)
            return false;
        if (Enum.TryParse<FirewallProfile>(request.Profile, true, out var profile) && !rule.Profiles.Contains(profile))
            return false;
        if (request.EnabledOnly && !rule.Enabled)
            return false;
        // The name filter is trimmed and matched as a case-insensitive substring, e.g. " web "
        // matches "Local WebServer".
        return string.IsNullOrWhiteSpace(request.NameContains)
            || rule.Name.Contains(request.NameContains.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static FirewallRuleDto ToDto(FirewallRuleDetail r) => new(
        r.Name,
        r.Direction.ToString(),
        r.Action.ToString(),
        r.Enabled,
        r.Profiles.Select(p => p.ToString()).ToArray(),
        r.Protocol,
        r.LocalPorts,
        r.RemotePorts,
        RedactPath(r.ApplicationName),
        r.Grouping);

    /// <summary>
    /// Keeps only the text after the last slash or backslash, so "C:\Tools\app.exe" gives
    /// "app.exe". A name with no separator comes back whole because LastIndexOf gives -1, and a
    /// path ending in a separator gives an empty string.
    /// </summary>
    private static string RedactPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var name = path.Replace('\\', '/');
        return name[(name.LastIndexOf('/') + 1)..];
    }
}
