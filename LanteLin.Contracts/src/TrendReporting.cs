using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

/// <summary>
/// A single bucket (threat type, severity, or action) with its occurrence
/// count within the requested trend window.
/// </summary>
/// <param name="Key">Bucket label / identifier (e.g. "Rootkit").</param>
/// <param name="Count">Occurrence count for this bucket.</param>
public sealed record ThreatCountDto(string Key, int Count);

/// <summary>
/// A single point (one day) on the chronological threat trend timeline.
/// </summary>
/// <param name="Day">Calendar day in ISO yyyy-MM-dd format.</param>
/// <param name="Count">Number of threats detected on <paramref name="Day"/>.</param>
public sealed record TrendPointDto(string Day, int Count);
