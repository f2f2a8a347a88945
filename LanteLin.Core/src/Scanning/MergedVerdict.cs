using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Scanning;

/// <summary>
/// The single result a scan job reports for one file once every engine has spoken —
/// the product of <see cref="VerdictMerge.Merge"/> folding all of that file's
/// <see cref="EngineVerdict"/>s together.
/// </summary>
/// <param name="Outcome">
/// What the merge decided for the file as a whole — folded from all the engines, not any one of them.
/// </param>
/// <param name="Category">
/// The <see cref="ThreatCategory"/> of the engine whose finding <paramref name="Outcome"/> is built around,
/// or <see cref="ThreatCategory.Unknown"/> when no finding decided the merge.
/// </param>
/// <param name="ThreatName">
/// The winning engine's <see cref="EngineVerdict.ThreatName"/> for a <see cref="EngineOutcome.Blocked"/> or
/// <see cref="EngineOutcome.Suspicious"/> merge, otherwise <see langword="null"/>.
/// </param>
/// <param name="Confidence">
/// For a <see cref="EngineOutcome.Suspicious"/> merge, the winning engine's own confidence; for a
/// <see cref="EngineOutcome.Blocked"/> merge, the winning engine's confidence raised by
/// <see cref="VerdictMerge.ConsensusBoost"/> for every other engine that also reported a confident block
/// (capped at <c>100</c>); otherwise <c>0</c>.
/// </param>
/// <param name="LeadEngineId">
/// The <see cref="EngineVerdict.EngineId"/> of the engine whose finding decided the merge, or
/// <see langword="null"/> when no finding decided it.
/// </param>
public sealed record MergedVerdict(EngineOutcome Outcome, ThreatCategory Category, string? ThreatName, int Confidence, string? LeadEngineId);
