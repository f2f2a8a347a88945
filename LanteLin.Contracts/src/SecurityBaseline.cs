namespace LanteLin.Contracts;

/// <summary>Una comprobación de la línea base de seguridad.</summary>
public sealed record BaselineCheckDto(string Id, string Category, string Title, string Result, string Detail, string Recommendation);

/// <summary>Resultado global de la línea base de seguridad general.</summary>
public sealed record SecurityBaselineDto(
    int Score,
    string Rating,
    IReadOnlyList<BaselineCheckDto> Checks,
    int PassCount,
    int WarnCount,
    int FailCount,
    int UnknownCount);

/// <summary>Pide la línea base de seguridad general del equipo.</summary>
public sealed record GetSecurityBaselineRequest;
/// <summary>
/// Baseline is non-nullable, so every response carries a result. Warming defaults to false, so a
/// sender that leaves it out reports an ordinary result.
/// </summary>
public sealed record GetSecurityBaselineResponse(SecurityBaselineDto Baseline, bool Warming = false);
