/*
 * Defines the threat and suspicion records that the sinks collect, and maps a threat category to a
 * severity.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

public sealed record ThreatRecord(
    string Path,
    ThreatCategory Category,
    string ThreatName,
    string EngineName,
    ThreatSeverity Severity,
    DateTimeOffset DetectedAt);

public sealed record SuspicionRecord(
    string Path,
    ThreatCategory Category,
    string ThreatName,
    string EngineName,
    int Confidence,
    DateTimeOffset DetectedAt);

public static class SeverityMap
{
    public static ThreatSeverity FromCategory(ThreatCategory category)
    {
        // Malware and Ransomware map to Critical. Any category not listed, such as Pup's
        // neighbours outside these arms, falls to Unknown.
        return category switch
        {
            ThreatCategory.Malware or ThreatCategory.Ransomware => ThreatSeverity.Critical,
            ThreatCategory.Trojan or ThreatCategory.Worm or ThreatCategory.Spyware
            or ThreatCategory.Adware => ThreatSeverity.High,
            ThreatCategory.Pup or ThreatCategory.RiskTool => ThreatSeverity.Medium,
            _ => ThreatSeverity.Unknown
        };
    }
}
