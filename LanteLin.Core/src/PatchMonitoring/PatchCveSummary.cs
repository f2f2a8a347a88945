/*
 * Holds an assessed flag with total and known-exploited CVE counts.
 */
namespace LanteLin.Core.PatchMonitoring;

public sealed record PatchCveSummary(bool Assessed, int CveCount, int KnownExploitedCount);
