/*
 * Carries the identity-gate outcome together with its ordered step evidence and any resolved
 * binary and signer details.
 */
using System.Collections.Generic;
using LanteLin.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>Ordered identity-gate evidence + result.</summary>
public sealed record IdentityGateResult(
    bool Established,
    DriverReasonCode Reason,
    IReadOnlyList<DriverGateStepDto> Steps,
    string? ResolvedBinaryPath,
    string? SignerSubject)
{
    /// <summary>
    /// Cause is derived from Reason on each read rather than stored.
    /// </summary>
    public string Cause => DriverReasonCodes.Cause(Reason);
}
