namespace LanteLin.Core.WebProtection;

/// <summary>Assesses one URL through every provider and the allowlist.</summary>
public interface IUrlAssessmentService
{
    Task<UrlAssessment> EvaluateAsync(string url, CancellationToken cancellationToken);
}
