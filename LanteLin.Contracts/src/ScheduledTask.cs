namespace LanteLin.Contracts;

/// <summary>Guarda (crea o edita) una tarea programada del sistema.</summary>
public sealed record SaveScheduledTaskResponse(bool Success, ScheduledTaskDto? Task, string? Error);

/// <summary>Elimina una tarea creada por LanteLin del Programador.</summary>
public sealed record DeleteScheduledTaskRequest(string Id);
/// <summary>
/// Carries only a flag, so a failed delete reaches the client without any error text, unlike the
/// save and run responses.
/// </summary>
public sealed record DeleteScheduledTaskResponse(bool Success);

/// <summary>Lanza una tarea programada ahora mismo, sin esperar a su horario.</summary>
public sealed record RunScheduledTaskNowRequest(string Id);
/// <summary>
/// Error is nullable; Success is the field to test for the outcome.
/// </summary>
public sealed record RunScheduledTaskNowResponse(bool Success, string? Error);
