using LanteLin.Contracts;
using LanteLin.Ipc.Client;
using LanteLin.Presentation.Shared;

namespace LanteLin.Presentation.Simple.ViewModels;

/// <summary>
/// Drives the Simple Home Protection page: the plain verdict headline
/// and qualifier plus an ambient card grid whose product-specific
/// cards surface concerns; tapping a card opens its inline More Information.
/// Concern and mandatory lists are always rendered in full; nothing is
/// collapsed or hidden.
/// </summary>
public sealed class ProtectionViewModel : ViewModelBase
{
    private readonly SimpleProtectionCoordinator _protection;
    private readonly SimpleScheduleProjection _schedule;

    private HomeCard? _selectedCard;

    /// <summary>
    /// Creates a protection view model over the shared coordinators.
    /// </summary>
    public ProtectionViewModel(SimpleProtectionCoordinator protection, SimpleScheduleProjection schedule)
    {
        _protection = protection ?? throw new ArgumentNullException(nameof(protection));
        _schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
        // Any change on the coordinator re-raises every derived property. The event argument is
        // ignored because all properties are recomputed from current state.
        _protection.PropertyChanged += delegate { RaiseProtectionChanged(); };
        // Only the explicit Retry requests a fresh tamper scan. The heartbeat and plain refreshes
        // pass false.
        RetryCommand = new RelayCommand(async () => await ObserveAsync(freshTamper: true));

        // The selected card belongs to THIS Protection view model,
        // never to a page instance that recreation could preserve.
        SelectCardCommand = new RelayCommand<HomeCard>(card => SelectedCard = card);
        CloseCardDetailCommand = new RelayCommand(() => SelectedCard = null);
    }

    /// <summary>Refreshes the posture and schedule together.</summary>
    public RelayCommand RetryCommand { get; }

    public string HeadlineText => _protection.Verdict switch
    {
        SimpleVerdict.Protected => "You're protected",
        SimpleVerdict.AttentionNeeded => "Needs attention",
        _ => _protection.Posture.CapabilityInitializing ? "Getting protection ready…" : "Not yet checked"
    };

    public string HeadlineQualifier => _protection.Verdict switch
    {
        SimpleVerdict.Protected => "Your essential protection is active",
        SimpleVerdict.AttentionNeeded when _protection.FailedMandatory.Count > 0 =>
            Describe(_protection.FailedMandatory[0]),
        _ when _protection.Posture.CapabilityInitializing =>
            "Setting up your protection — this only takes a moment.",
        SimpleVerdict.Unknown => "Checking your protection…",
        SimpleVerdict.Unestablished => "The complete protection state could not be established.",
        _ => string.Empty
    };

    public string HeroStateKind => _protection.Verdict switch
    {
        SimpleVerdict.Protected => "Good",
        SimpleVerdict.AttentionNeeded => "Warn",
        _ => "Neutral"
    };

    public string HeroGlyph => _protection.Verdict switch
    {
        SimpleVerdict.Protected => "\uE73E",
        SimpleVerdict.AttentionNeeded => "\uE7BA",
        _ => "\uE9CE"
    };

    public bool IsProtected => _protection.Verdict == SimpleVerdict.Protected;

    public bool NeedsAttention => _protection.Verdict == SimpleVerdict.AttentionNeeded;

    public bool IsChecking => _protection.Verdict == SimpleVerdict.Unknown;

    public bool IsUnestablished => _protection.Verdict == SimpleVerdict.Unestablished;

    public bool HasConcerns => _protection.Concerns.Count > 0;

    /// <summary>
    /// Example: a count of 3 gives "3 additional protections need attention", and 0 gives empty
    /// text so nothing is shown.
    /// </summary>
    public string ConcernsText => _protection.Concerns.Count switch
    {
        0 => string.Empty,
        1 => "1 additional protection needs attention",
        var count => $"{count} additional protections need attention"
    };

    /// <summary>
    /// A new list is built on each read, so bindings always see the current concerns.
    /// </summary>
    public IReadOnlyList<string> ConcernDetails => _protection.Concerns.Select(Describe).ToList();

    /// <summary>
    /// The Simple Home protection cards, in the one fixed product order.
    /// Built fresh for every read from the posture the coordinator already
    /// holds (never a service call of its own), so re-entering Home
    /// reconstructs every card and still-live concerns reappear.
    /// </summary>
    public IReadOnlyList<HomeCard> Cards => HomeCards.Build(_protection.Posture);

    /// <summary>
    /// The card whose More Information is open, or <see langword="null"/> when
    /// the grid is showing. Lives only on this instance.
    /// </summary>
    public HomeCard? SelectedCard
    {
        get => _selectedCard;
        private set
        {
            if (SetProperty(ref _selectedCard, value))
            {
                OnPropertyChanged(nameof(HasSelectedCard));
            }
        }
    }

    public bool HasSelectedCard => _selectedCard is not null;

    /// <summary>Opens a card's inline More Information.</summary>
    public RelayCommand<HomeCard> SelectCardCommand { get; }

    /// <summary>Closes the inline More Information and renders the grid.</summary>
    public RelayCommand CloseCardDetailCommand { get; }

    public bool HasFailedMandatory => _protection.FailedMandatory.Count > 0;

    public IReadOnlyList<string> FailedMandatoryDetails => _protection.FailedMandatory.Select(Describe).ToList();

    public string WindowsMitigationsSummary => _protection.Posture.Mitigations switch
    {
        // The evidence is present: the core mitigations are all active here.
        SimpleEvidence.Satisfied =>
            "The core Windows exploit mitigations we check — DEP, SEHOP and ASLR — are active on this system (at their Windows defaults).",

        SimpleEvidence.Concern =>
            $"{_protection.Posture.WeakMitigationCount} Windows exploit mitigation(s) are off at system level:",

        // Unmeasured and unavailable show no positive statement and no active
        // concern list: absence of the evidence is never "on".
        SimpleEvidence.Unavailable => "Reading the Windows exploit-mitigation state…",
        _ => "The Windows exploit-mitigation state has not been read yet."
    };

    /// <summary>
    /// The names are shown only when HasWindowsMitigationsOff is true, meaning the evidence is
    /// Concern. Otherwise a stale list never reads as active concerns.
    /// </summary>
    public IReadOnlyList<string> WindowsMitigationsOff => _protection.Posture.WeakMitigationNames;

    public bool HasWindowsMitigationsOff =>
        _protection.Posture.Mitigations == SimpleEvidence.Concern;

    public string DefinitionsFooterText =>
        _protection.Posture.DefinitionsUpdating
            ? "Updating definitions…"
            : _protection.Posture.DefinitionState switch
            {
                "Fresh" => "Up to date",
                "Outdated" => "Out of date",
                "Missing" => "Missing",
                _ => "Not read yet"
            };

    public string ScheduleText => _schedule.Current.State switch
    {
        SimpleScheduleState.Scheduled => $"Next scan: {_schedule.Current.NextRunUtc!.Value.ToLocalTime():ddd d MMM, HH:mm}",
        SimpleScheduleState.Disabled => "Scheduled scanning is off",
        _ => "Schedule not read yet"
    };

    /// <summary>
    /// Cheap heartbeat read used by the polling loop: it refreshes the posture
    /// and the schedule without a fresh tamper scan.
    /// </summary>
    public Task HeartbeatObserveAsync() => ObserveAsync(freshTamper: false);

    /// <summary>
    /// Deliberately refreshes posture, schedule and definitions age.
    /// </summary>
    public Task ObserveAsync() => ObserveAsync(freshTamper: false);

    /// <summary>
    /// Refreshes posture, schedule and definitions age, optionally with a fresh
    /// tamper scan. A plain refresh passes False; the explicit Retry passes True.
    /// </summary>
    public async Task ObserveAsync(bool freshTamper)
    {
        // The first raise shows the in-progress state before the reads start. The second, after
        // both reads finish, shows the results.
        RaiseProtectionChanged();
        // Posture and schedule are started before either is awaited, so the two reads run
        // concurrently.
        var posture = _protection.ObserveAsync(freshTamper);
        var schedule = _schedule.ObserveAsync();
        await Task.WhenAll(posture, schedule).ConfigureAwait(true);
        RaiseProtectionChanged();
        OnPropertyChanged(nameof(ScheduleText));
    }

    private void RaiseProtectionChanged()
    {
        OnPropertyChanged(nameof(HeadlineText));
        OnPropertyChanged(nameof(HeadlineQualifier));
        OnPropertyChanged(nameof(HeroStateKind));
        OnPropertyChanged(nameof(HeroGlyph));
        OnPropertyChanged(nameof(IsProtected));
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(IsChecking));
        OnPropertyChanged(nameof(IsUnestablished));
        OnPropertyChanged(nameof(HasConcerns));
        OnPropertyChanged(nameof(ConcernsText));
        OnPropertyChanged(nameof(ConcernDetails));
        OnPropertyChanged(nameof(HasFailedMandatory));
        OnPropertyChanged(nameof(FailedMandatoryDetails));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(DefinitionsFooterText));
        OnPropertyChanged(nameof(WindowsMitigationsSummary));
        OnPropertyChanged(nameof(WindowsMitigationsOff));
        OnPropertyChanged(nameof(HasWindowsMitigationsOff));

        // The card set rebuilds fresh and wholesale from each read, never
        // mutating card state in place. A live detail view therefore resolves
        // to its fresh counterpart by key rather than holding the old card.
        var selected = _selectedCard;
        // If the selected card's key is not in the rebuilt set, FirstOrDefault yields null, which
        // closes the detail view and returns to the grid.
        if (selected is not null)
        {
            SelectedCard = Cards.FirstOrDefault(card => card.Key == selected.Key);
        }
    }

    /// <summary>
    /// Any unlisted mandatory item, including the service being unreachable, falls to the
    /// service-unreachable wording.
    /// </summary>
    private static string Describe(SimpleMandatory mandatory) => mandatory switch
    {
        SimpleMandatory.Monitor => "Real-time protection is not running.",
        SimpleMandatory.MalwareEngine => "The malware detection engine cannot produce results.",
        _ => "The LanteLin service could not be reached."
    };

    /// <summary>
    /// Any concern not listed here is described as exploit mitigations being off.
    /// </summary>
    private static string Describe(SimpleConcern concern) => concern switch
    {
        SimpleConcern.SelfProtection => "Self-defence needs attention.",
        SimpleConcern.FirewallPolicyPresence => "Windows Firewall needs attention.",
        SimpleConcern.DefinitionsFreshness => "Virus definitions are out of date.",
        _ => "Some Windows exploit mitigations are off."
    };
}
