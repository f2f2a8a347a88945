using System.Collections.Generic;

namespace LanteLin.Core.WebProtection;

/// <summary>Hallazgos que aporta un proveedor, con su estado.</summary>
public sealed record UrlProviderResult(
    string Provider,
    UrlProviderStatus Status,
    IReadOnlyList<UrlFinding> Findings);

/// <summary>Estado de un proveedor en el resumen, para UI y REST (sin los hallazgos).</summary>
public sealed record UrlProviderStatusInfo(string Provider, UrlProviderStatus Status);

/// <summary>
/// La evaluación completa de un URL: el nivel de riesgo agregado, todos los hallazgos de todos los proveedores,
/// la recomendación en texto libre, el estado de cada proveedor y la acción recomendada.
/// </summary>
public sealed record UrlAssessment(
    string Url,
    UrlRiskLevel Risk,
    IReadOnlyList<UrlFinding> Findings,
    string Recommendation,
    IReadOnlyList<UrlProviderStatusInfo> Providers,
    UrlBlockAction RecommendedAction = UrlBlockAction.Allow);
