namespace LanteLin.Core.WebProtection;

/// <summary>One source of URL risk signals (heuristics, reputation lists, RDAP).</summary>
public interface IUrlAssessmentProvider
{
    string Name { get; }

    Task<UrlProviderResult> EvaluateAsync(ParsedUrl url, CancellationToken cancellationToken);
}
