namespace LanteLin.Contracts;

/// <summary>One reason a URL was judged risky.</summary>
public sealed record UrlFindingDto(string Code, string Description, int Weight);

/// <summary>
/// A URL's assessment; RiskLevel and RecommendedAction ("Block", "Warn", "Allow") travel as names.
/// </summary>
public sealed record UrlAssessmentDto(
    string Url,
    string RiskLevel,
    IReadOnlyList<UrlFindingDto> Findings,
    string Recommendation,
    string RecommendedAction);

public sealed record CheckUrlRequest(string Url);

public sealed record CheckUrlResponse(UrlAssessmentDto Assessment);
