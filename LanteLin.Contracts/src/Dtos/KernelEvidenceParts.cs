namespace LanteLin.Contracts;

/// <summary>Which kernel callbacks the driver has registered.</summary>
public sealed record KernelCallbackCoverageDto(bool Process, bool Image, bool Registry);

/// <summary>Independent kernel signals seen for one process, with how strongly they point together.</summary>
public sealed record KernelCorrelationDto(
    uint ProcessId,
    IReadOnlyList<string> Signals,
    KernelEvidenceConfidence Confidence,
    string Reason,
    string Recommendation);
