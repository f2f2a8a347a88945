using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Tests.Core;

/// <summary>An evidence source that hands the detection engine the items a test built.</summary>
internal sealed class FixedEvidenceSource(IReadOnlyList<EvidenceItem> items) : IEvidenceSource
{
    public string Name => "Test";
    public bool IsAvailable => true;
    public IReadOnlyList<EvidenceItem> Collect() => items;

    public static EvidenceItem Item(string id, string source, string kind, string subject, DateTimeOffset at,
        params (string Key, string Value)[] attributes)
        => new(id, source, kind, subject, at, DetectionConfidence.Medium,
            attributes.ToDictionary(a => a.Key, a => a.Value));
}
