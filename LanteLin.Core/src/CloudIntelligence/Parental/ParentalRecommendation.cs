namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// One auditable Parental Control recommendation (Slice 11) — why a destination should be blocked
/// for the active profile: the destination, the category that triggered it, the profile, whether to
/// block, and the reason. Produced by <see cref="ParentalPolicyEvaluator"/> /
/// <see cref="Parental.ParentalControlPlanner"/>; plain evidence, not a decision enforcer.
/// </summary>
public sealed record ParentalRecommendation(
    string Destination,
    string CategoryId,
    string ProfileId,
    bool ShouldBlock,
    string Reason);
