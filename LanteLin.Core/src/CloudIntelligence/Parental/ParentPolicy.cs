using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// An operator-configured Parental Control policy (Slice 11): named profiles, each with a list of
/// blocked <see cref="ICategoryProvider"/> category ids. Empty/no match for a category -> that
/// category is never blocked (fail-open). This is plain configuration data (stored as JSON), not a
/// model — the decision logic lives in <see cref="ParentalPolicyEvaluator"/>. No AI, no
/// content/keystroke/screen monitoring.
/// </summary>
public sealed record ParentPolicy(IReadOnlyList<ParentalProfile> Profiles, string? ActiveProfileId)
{
    /// <summary>The default, empty policy (no profiles -> nothing ever blocked).</summary>
    public static readonly ParentPolicy Empty = new(Array.Empty<ParentalProfile>(), ActiveProfileId: null);

    /// <summary>The currently active profile, or null when none is set/found.</summary>
    public ParentalProfile? Active =>
        Profiles.FirstOrDefault(p => string.Equals(p.ProfileId, ActiveProfileId, StringComparison.Ordinal));
}
