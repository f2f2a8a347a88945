namespace LanteLin.Core.Trial;

/// <summary>Where the local trial stands now.</summary>
public sealed record TrialEvaluation(bool Eligible, bool Active, bool Ended, int DaysRemaining, bool NoticePending)
{
    public static TrialEvaluation NotEligible { get; } = new(false, false, false, 0, false);
}

/// <summary>
/// The local, offline trial: an eligible product gets <see cref="TrialDays"/> days from the first
/// time the service evaluates it, once per product state file. A state that exists but cannot be
/// read counts as an ended trial, never as a new one.
/// </summary>
public sealed class LocalTrialAuthority
{
    public const int TrialDays = 30;

    /// <summary>The installed-product markers that get a trial.</summary>
    public static IReadOnlySet<string> EligibleProducts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "quintessential", "ultimate" };

    private readonly FileTrialStateStore _store;
    private readonly string? _productMarker;
    private readonly Func<string> _getProductVersion;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _log;
    private readonly object _gate = new();

    public LocalTrialAuthority(
        FileTrialStateStore store,
        string? productMarker,
        Func<string> getProductVersion,
        Func<DateTimeOffset>? now = null,
        Action<string>? logTrialEvent = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _productMarker = productMarker;
        _getProductVersion = getProductVersion ?? (() => string.Empty);
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = logTrialEvent;
    }

    public bool IsEligible => _productMarker is not null && EligibleProducts.Contains(_productMarker);

    /// <summary>Evaluates the trial, starting it on the first evaluation of an eligible product.</summary>
    public TrialEvaluation Evaluate()
    {
        if (!IsEligible) return TrialEvaluation.NotEligible;
        lock (_gate)
        {
            TrialState? state;
            try
            {
                state = _store.Load();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _log?.Invoke($"Trial state unreadable ({ex.Message}); the trial counts as ended.");
                return new TrialEvaluation(true, false, true, 0, false);
            }

            if (state is null)
            {
                state = new TrialState(_now(), false, _getProductVersion());
                try
                {
                    _store.Save(state);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log?.Invoke($"Trial state could not be saved ({ex.Message}); no trial is started.");
                    return new TrialEvaluation(true, false, false, 0, false);
                }
                _log?.Invoke($"Trial started for '{_productMarker}' (version {state.ProductVersion}), {TrialDays} days.");
            }

            return Of(state);
        }
    }

    /// <summary>Records that the trial-start notice was dismissed; false when no trial is running.</summary>
    public bool AcknowledgeNotice()
    {
        lock (_gate)
        {
            if (!Evaluate().Active) return false;
            var state = _store.Load()!;
            if (!state.NoticeAcknowledged)
                _store.Save(state with { NoticeAcknowledged = true });
            return true;
        }
    }

    private TrialEvaluation Of(TrialState state)
    {
        var elapsedDays = (int)Math.Floor((_now() - state.StartedUtc).TotalDays);
        var remaining = Math.Clamp(TrialDays - elapsedDays, 0, TrialDays);
        return remaining > 0
            ? new TrialEvaluation(true, true, false, remaining, !state.NoticeAcknowledged)
            : new TrialEvaluation(true, false, true, 0, false);
    }
}
