using System;
using System.Collections.Generic;

namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// PURE, side-effect-free Parental Control decision logic (Slice 11): given cached
/// <see cref="CategoryEvidence"/> and the active <see cref="ParentalProfile"/>, work out which
/// destinations to block and explain why. No clock/IO/network/provider/engine/file/process —
/// a static match over string ids. Fail-open when there is no active profile
/// or no evidence (→ nothing blocked). NO AI, no content/keystroke/screen/app-usage monitoring, no
/// device surveillance — category-based filtering only.
/// </summary>
public sealed class ParentalPolicyEvaluator
{
    /// <summary>
    /// Produces one <see cref="ParentalRecommendation"/> per (destination, categoryId) in
    /// <paramref name="evidence"/> that the active profile blocks; empty/null categories
    /// never match a blocked list (fail-open — no recommendation). Empty when there is no active
    /// profile or no evidence. Duplicates of the same destination+category are collapsed to one.
    /// </summary>
    public IReadOnlyList<ParentalRecommendation> Evaluate(
        IEnumerable<CategoryEvidence> evidence,
        ParentalProfile? activeProfile)
    {
        var recommendations = new List<ParentalRecommendation>();
        // No active profile or null evidence yields an empty list, meaning nothing is blocked.
        if (activeProfile is null || evidence is null)
        {
            return recommendations;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (CategoryEvidence e in evidence)
        {
            // Evidence without a category can never be blocked; skipping it keeps unknown sites
            // allowed.
            if (e is null || string.IsNullOrWhiteSpace(e.CategoryId))
            {
                continue;
            }

            if (!activeProfile.Blocks(e.CategoryId))
            {
                continue;
            }

            // The key joins destination and category with "|", e.g. "a.com|social"; matching is
            // ordinal, so differently cased duplicates are kept separately.
            string key = e.Destination + "|" + e.CategoryId;
            if (!seen.Add(key))
            {
                continue;
            }

            recommendations.Add(new ParentalRecommendation(
                Destination: e.Destination,
                CategoryId: e.CategoryId,
                ProfileId: activeProfile.ProfileId,
                ShouldBlock: true,
                Reason: $"Profile '{activeProfile.DisplayName}' blocks category '{e.CategoryId}' " +
                        $"(destination {e.Destination})."));
        }

        return recommendations;
    }
}
