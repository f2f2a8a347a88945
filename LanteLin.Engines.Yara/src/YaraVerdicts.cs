using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Engines.Yara;

/// <summary>
/// Turns a native scan result into an engine verdict, the same way for the in-process and the
/// worker-process engine.
/// </summary>
internal static class YaraVerdicts
{
    /// <summary>A rule match is a confident finding (above the merge's block threshold of 75).</summary>
    internal const int MatchConfidence = 85;

    internal static EngineVerdict From(string engineId, NativeScanResult result, long durationMs) => result.Status switch
    {
        NativeScanStatus.Match => new EngineVerdict(engineId, EngineOutcome.Threat, ThreatCategory.Malware,
            "YARA.RuleMatch", MatchConfidence, ThreatSeverity.High, result.Message, durationMs),
        NativeScanStatus.NoMatch => new EngineVerdict(engineId, EngineOutcome.Clean, ThreatCategory.None,
            null!, 0, null, result.Message, durationMs),
        NativeScanStatus.Unsupported => Empty(engineId, EngineOutcome.Unsupported, result.Message, durationMs),
        NativeScanStatus.Unavailable => Empty(engineId, EngineOutcome.Unavailable, result.Message, durationMs),
        _ => Empty(engineId, EngineOutcome.Error, result.Message, durationMs),
    };

    internal static EngineVerdict Empty(string engineId, EngineOutcome outcome, string detail, long durationMs) =>
        new(engineId, outcome, ThreatCategory.Unknown, null!, 0, null, detail, durationMs);
}
