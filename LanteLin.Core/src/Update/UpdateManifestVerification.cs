namespace LanteLin.Core.Update;

/// <summary>Result of verifying a manifest. Only <see cref="UpdateManifestOutcome.Authorized"/> yields a manifest the caller may act on.</summary>
public sealed record UpdateManifestVerification(UpdateManifestOutcome Outcome, string Reason, UpdateManifestV1? Manifest = null)
{
    /// <summary>
    /// Only the Authorized outcome counts; every other outcome, including NotAnUpgrade, leaves
    /// Manifest null.
    /// </summary>
    public bool IsAuthorized => Outcome == UpdateManifestOutcome.Authorized;
}
