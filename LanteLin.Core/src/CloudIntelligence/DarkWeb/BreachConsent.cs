namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// The user's explicit consent for dark-web / breach lookups. Until consent is granted, no lookup is made.
/// </summary>
public sealed record BreachConsent(bool IsGranted, string Purpose)
{
    /// <summary>The default state: no consent.</summary>
    public static readonly BreachConsent Denied = new(false, string.Empty);

    /// <summary>Creates a granted consent for the given purpose (for example "Account breach checks").</summary>
    public static BreachConsent Grant(string purpose) => new(true, purpose ?? string.Empty);
}
