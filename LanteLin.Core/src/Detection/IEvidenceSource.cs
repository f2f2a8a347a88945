using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>A producer of normalised evidence for the <see cref="EvidenceEngine"/>.</summary>
public interface IEvidenceSource
{
    string Name { get; }

    /// <summary>False when the source cannot collect (for example its driver is absent).</summary>
    bool IsAvailable { get; }

    IReadOnlyList<EvidenceItem> Collect();
}
