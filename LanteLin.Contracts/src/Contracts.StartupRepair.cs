using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// Pide al servicio restablecer el baseline de arranque aceptado.
/// </summary>
public sealed record ResetStartupBaselineRequest;

/// <summary>
/// Reply to ResetStartupBaselineRequest, with a success flag and a readable message for the caller.
/// </summary>
public sealed record ResetStartupBaselineResponse(bool Success, string Message);

/// <summary>Pide las N entradas más recientes de la auditoría de baseline.</summary>
public sealed record GetStartupBaselineAuditRequest(int Max = 100);

/// <summary>
/// Reply to GetStartupBaselineAuditRequest, carrying the audit records the service returns.
/// </summary>
public sealed record GetStartupBaselineAuditResponse(IReadOnlyList<StartupBaselineAuditRecordDto> Records);
