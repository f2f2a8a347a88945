using LanteLin.Contracts;

namespace LanteLin.Presentation.Simple;

/// <summary>
/// Immutable dashboard status-banner presentation derived from the service's proven
/// <see cref="LicenseStatus"/> and <see cref="LicenseObservationState"/>.
/// <para>
/// No raw access-code value ever flows through this type — only the status the service
/// has already classified proven. The "your trial ends in N day(s)" warning lives inside
/// <c>Trial</c>'s copy so all observation-driven wording routes through one deterministic,
/// unit-testable source.
/// </para>
/// </summary>
public static class HomeLicencePresentation
{
    /// <summary>
    /// An empty Text means no banner is shown. IsWarning selects the warning styling.
    /// </summary>
    public readonly record struct HomeBanner(string Text, bool IsWarning)
    {
        public static HomeBanner None { get; } = new(string.Empty, false);

        public bool IsVisible => Text.Length > 0;
    }

    /// <summary>The trial-ending warning shows during the last <c>TrialEndingSoonDays</c> days.</summary>
    public const int TrialEndingSoonDays = 7;

    /// <summary>
    /// Derive the dashboard status banner. Proven status is trusted only once the
    /// licence state has been observed from the service (<paramref name="observation"/>).
    /// </summary>
    public static HomeBanner BannerFor(
        LicenseStatus status, bool trialEnded, int trialDaysRemaining,
        LicenseObservationState observation) =>
        observation != LicenseObservationState.Observed
            ? HomeBanner.None
            : status switch
        {
            LicenseStatus.Licensed => HomeBanner.None,
            LicenseStatus.Trial when trialDaysRemaining <= TrialEndingSoonDays
                => new HomeBanner($"Your trial ends in {trialDaysRemaining} day(s).", IsWarning: true),
            LicenseStatus.Trial => HomeBanner.None,
            LicenseStatus.NotActivated when trialEnded
                => new HomeBanner(
                    "Your 30-day trial has ended. Activate a licence to establish this installation's licensed edition and status.",
                    IsWarning: true),
            LicenseStatus.NotActivated
                => new HomeBanner(
                    "Not activated. Activate a licence to establish this installation's licensed edition and status.",
                    IsWarning: false),
            LicenseStatus.Expired => new HomeBanner("Your licence has expired — renew and reactivate.", IsWarning: true),
            LicenseStatus.Invalid => new HomeBanner("The stored licence could not be verified on this device. Activate a valid licence.", IsWarning: true),
            _ => HomeBanner.None,
        };
}
