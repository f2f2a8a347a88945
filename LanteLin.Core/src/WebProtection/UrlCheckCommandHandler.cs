using LanteLin.Contracts;

namespace LanteLin.Core.WebProtection;

/// <summary>The CheckUrl command used by the browser extension and the shell's "Check a link".</summary>
public interface IUrlCheckCommandHandler
{
    Task<CheckUrlResponse> CheckAsync(CheckUrlRequest request, CancellationToken cancellationToken);
}

/// <summary>Maps a <see cref="UrlAssessment"/> to its string-typed wire form.</summary>
public sealed class UrlCheckCommandHandler : IUrlCheckCommandHandler
{
    private readonly IUrlAssessmentService _assessment;

    public UrlCheckCommandHandler(IUrlAssessmentService assessment)
    {
        _assessment = assessment ?? throw new ArgumentNullException(nameof(assessment));
    }

    public async Task<CheckUrlResponse> CheckAsync(CheckUrlRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // request.Url is passed through unchanged; parsing happens inside the assessment service.
        UrlAssessment a = await _assessment.EvaluateAsync(request.Url, cancellationToken).ConfigureAwait(false);
        // Provider statuses are not part of the wire form, and the enums travel as their member
        // names.
        return new CheckUrlResponse(new UrlAssessmentDto(
            Url: a.Url,
            RiskLevel: a.Risk.ToString(),
            Findings: a.Findings.Select(f => new UrlFindingDto(f.Code, f.Description, f.Weight)).ToArray(),
            Recommendation: a.Recommendation,
            RecommendedAction: a.RecommendedAction.ToString()));
    }
}
