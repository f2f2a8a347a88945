namespace LanteLin.Core.Quarantine;

/// <summary>
/// Outcome of quarantine-directory hardening. Explicit so the UI/logs can report
/// the result honestly — this layer never claims stricter protection than it
/// applied.
/// </summary>
/// <param name="Applied">True only when a protection level WAS successfully applied.</param>
/// <param name="Mode">Short identifier of the applied mode (e.g. dev-fallback).</param>
/// <param name="Message">Human-readable explanation.</param>
public sealed record QuarantineHardeningResult(bool Applied, string Mode, string Message);
