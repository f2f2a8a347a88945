namespace LanteLin.Core.NetworkIds;

/// <summary>
/// Tunable thresholds for the Network IDS behaviours (N3). Fail-safe defaults live here; they are applied when
/// constructing the pack, e.g. <c>NetworkIdsRulePack.Rules(new NetworkIdsOptions(...))</c>.
/// </summary>
public sealed record NetworkIdsOptions(
    int FanOutMedium = 20, int FanOutHigh = 40,
    int InboundMedium = 15, int InboundHigh = 30,
    int RateMedium = 60, int RateHigh = 120,
    int BeaconMinRepeats = 6, double BeaconMaxCoV = 0.25, double BeaconMinMeanSeconds = 2,
    int UncommonPortMinCount = 5)
{
    /// <summary>The conservative defaults, equal to the rule constructor defaults.</summary>
    public static readonly NetworkIdsOptions Default = new();
}
