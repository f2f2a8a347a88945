/*
 * Records for the GetKernelEvidence request and response; the response wraps kernel event counts,
 * correlations, an overall confidence and explanatory text.
 */
namespace LanteLin.Contracts;

public sealed record KernelEvidenceDto(
    bool KernelComponentActive,
    KernelCallbackCoverageDto Coverage,
    int TotalEvents,
    int ProcessEvents,
    int ImageLoads,
    int UnsignedImageLoads,
    int KernelModeImageLoads,
    int RegistryWrites,
    long Dropped,
    IReadOnlyList<KernelCorrelationDto> Correlations,
    KernelEvidenceConfidence OverallConfidence,
    string Summary,
    string Disclaimer);

/// <summary>Request for GetKernelEvidence.</summary>
public sealed record GetKernelEvidenceRequest;

/// <summary>
/// The request record has no fields, and the response carries exactly one evidence snapshot.
/// </summary>
public sealed record GetKernelEvidenceResponse(KernelEvidenceDto Evidence);
