using LanteLin.Core.Hosting;

namespace LanteLin.Core.Startup;

/// <summary>
/// <see cref="IStartupReputationService"/>: enumerates autostarts, gathers each
/// one's safe signals via <see cref="IStartupReputationProvider"/>, and scores
/// them with the pure <see cref="StartupReputationEvaluator"/>. Caches per
/// refresh. Provider failure for an entry degrades that entry to Unknown — it
/// never throws out of the assessment.
/// </summary>
public sealed class StartupReputationService : IStartupReputationService
{
    private readonly IAutostartEnumerator _enumerator;
    private readonly IStartupReputationProvider _provider;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;
    private StartupReputationResult? _cache;
    private readonly object _gate = new();

    public StartupReputationService(
        IAutostartEnumerator enumerator,
        IStartupReputationProvider provider,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<StartupReputationResult> AssessAsync(bool refresh, CancellationToken cancellationToken)
    {
        // The lock covers only the cache check. Two concurrent refreshes can both enumerate, and
        // whichever finishes last sets the cache.
        lock (_gate)
        {
            // A cached result is returned even if it is stale; only refresh: true forces a new
            // enumeration.
            if (!refresh && _cache is not null) return _cache;
        }

        var entries = await _enumerator.EnumerateAsync(cancellationToken).ConfigureAwait(false);

        var assessed = new List<StartupEntryReputation>(entries.Count);
        foreach (var entry in entries)
        {
            // Cancellation is checked once per entry, so a long provider call is not interrupted
            // mid-entry, and a cancelled pass leaves the cache untouched.
            cancellationToken.ThrowIfCancellationRequested();

            StartupReputationSignals signals;
            // The bare catch turns any provider exception, cancellation included, into Unresolved,
            // which the evaluator rates Unknown.
            try { signals = _provider.GetSignals(entry); }
            catch { signals = StartupReputationSignals.Unresolved; }

            assessed.Add(StartupReputationEvaluator.Evaluate(entry, signals));
        }

        var result = new StartupReputationResult(assessed, _nowUtc());
        lock (_gate) { _cache = result; }
        _log.Info($"[StartupProtection] Reputation assessed: {assessed.Count} entr(ies).");
        return result;
    }
}
