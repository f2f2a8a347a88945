namespace LanteLin.Core.Update;

/// <summary>
/// Outcome of staging ONE already-authorized manifest (the chained UpdateAuthorization capability,
/// SEC-16). Staging authorizes DOWNLOADING the authorized package only — it NEVER runs it.
/// </summary>
public sealed record UpdateStageResult(UpdateStageOutcome Outcome, string Reason, AuthenticatedStage? Stage = null)
{
  /// <summary>True only when the package is byte-exact, hash-exact, and staged (Authenticode recorded).</summary>
  public bool IsStaged => Outcome == UpdateStageOutcome.Staged;
}
