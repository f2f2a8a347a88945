using LanteLin.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>PREP-01 placeholder for the v2.0 per-install identity seam.
/// Licensing never invents identity footprints or reads private machine surfaces.</summary>
public sealed class NotImplementedInstallationIdProvider : IInstallationIdProvider
{
    /// <summary>
    /// Always throws; the observer maps only I/O and access failures, so this exception propagates
    /// to its caller.
    /// </summary>
    public string GetInstallationId() => throw new NotImplementedException("Installation ID computation is implemented in Wave A.");
}
