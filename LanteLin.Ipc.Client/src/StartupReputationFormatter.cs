using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// Bounded display wording for the External Reputation panel.
///
/// Only Suspicious, Unknown and Trusted get their own tier; any other or empty
/// wire value falls to <c>Muted</c> and never to a loud tier.
/// </summary>
public static class StartupReputationFormatter
{
    public const string TierConcern = "Concern";
    public const string TierCaution = "Caution";
    public const string TierTrusted = "Trusted";
    public const string TierMuted = "Muted";

    /// <summary>The display tier for a reputation level.</summary>
    public static string Tier(string reputation) =>
        reputation switch
        {
            "Suspicious" => TierConcern,
            "Unknown" => TierCaution,
            "Trusted" => TierTrusted,
            _ => TierMuted,
        };

    /// <summary>Joined backend reasons, or empty when there are none.</summary>
    public static string ReasonsText(IReadOnlyList<string> reasons) =>
        reasons is not null && reasons.Count > 0
            ? string.Join(" · ", reasons)
            : string.Empty;

    /// <summary>One-line results summary with per-level counts.</summary>
    public static string Summary(GetStartupReputationResponse response)
    {
        // A null Entries list on a non-null response throws here; only a null response or an empty
        // list gives the placeholder.
        if (response is null || response.Entries.Count == 0)
            return "No startup reputation assessed yet";

        int Count(string level) => response.Entries.Count(e =>
            string.Equals(e.Reputation, level, StringComparison.OrdinalIgnoreCase));

        // Levels outside these four names count toward the total only, so the parts can add up to
        // less than it.
        return $"{response.Entries.Count} assessed · Suspicious {Count("Suspicious")} · " +
               $"Unknown {Count("Unknown")} · Neutral {Count("Neutral")} · " +
               $"Trusted {Count("Trusted")}";
    }
}
