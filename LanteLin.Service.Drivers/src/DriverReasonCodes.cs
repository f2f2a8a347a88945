/*
 * Turns each DriverReasonCode into the two strings that a failed gate step reports: Name gives the
 * member's identifier and Cause gives one sentence an operator can read. Both are pure functions
 * with no state. KernelIdentityGate.Step calls them to fill a failed step's reason and cause, and
 * it leaves both empty for a passed step.
 */
namespace LanteLin.Service.Drivers;

/// <summary>
/// Stable names and operator-readable causes for <see cref="DriverReasonCode"/>. The name is the
/// enum member's own name, so logs and status carry the same token.
/// </summary>
public static class DriverReasonCodes
{
    /// <summary>
    /// Enum ToString returns the member name for a defined value and the number for an undefined
    /// one, so the token changes if a member is renamed, and an undefined value logs as digits.
    /// </summary>
    public static string Name(DriverReasonCode code) => code.ToString();

    /// <summary>
    /// Each defined member has its own sentence, including Ok and NotApplicable, even though a
    /// passed step carries no cause. A value with no arm, such as an integer cast to the enum,
    /// falls to the default and shows the same token as Name. Cause therefore always returns text
    /// and has no throwing path. Wording changes here alter only the human-readable text, while the
    /// Name token that logs and status match on stays the same.
    /// </summary>
    public static string Cause(DriverReasonCode code) => code switch
    {
        DriverReasonCode.Ok => "No fault.",
        DriverReasonCode.DeviceNotPresent => "The driver device is not present (driver not loaded).",
        DriverReasonCode.DeviceAccessDenied => "Access to the driver device was denied.",
        DriverReasonCode.DeviceQueryFailed => "A query to the driver device failed.",
        DriverReasonCode.PackageIdentityUnobserved => "The driver package identity could not be observed.",
        DriverReasonCode.ScmServiceAbsent => "The driver service is not installed.",
        DriverReasonCode.ScmQueryFailed => "The service control manager query failed.",
        DriverReasonCode.ScmConfigMismatch => "The driver service configuration does not match the expected one.",
        DriverReasonCode.AbiMismatch => "The driver speaks another contract version.",
        DriverReasonCode.ManifestUnavailable => "The signed artifact manifest is missing or unreadable.",
        DriverReasonCode.ManifestInvalid => "The signed artifact manifest is invalid.",
        DriverReasonCode.ManifestEntryMissing => "The manifest has no entry for this driver package.",
        DriverReasonCode.BinaryNotFound => "The driver binary named by the service was not found.",
        DriverReasonCode.HashMismatch => "The driver binary's size or SHA-256 differs from the manifest.",
        DriverReasonCode.SignatureInvalid => "The driver binary's Authenticode signature is not valid.",
        DriverReasonCode.SignerNotTrusted => "The driver binary is not signed by the approved signer.",
        DriverReasonCode.CapabilityMissing => "The driver does not offer the required capability.",
        DriverReasonCode.OsNotSupported => "This operating system is not supported by the driver.",
        DriverReasonCode.SecureBootOff => "Secure Boot is off.",
        DriverReasonCode.HvciOff => "Hypervisor-enforced code integrity is off.",
        DriverReasonCode.HealthUnhealthy => "The driver reports an unhealthy state.",
        DriverReasonCode.ActivationAuthorityRefused => "Kernel driver activation was not requested or was refused.",
        DriverReasonCode.AuthorizationRequired => "Authorization is required.",
        DriverReasonCode.ServiceStartFailed => "The driver service failed to start.",
        DriverReasonCode.ServiceStopFailed => "The driver service failed to stop.",
        DriverReasonCode.ActivationArmFailed => "The driver could not be armed.",
        DriverReasonCode.DeactivationTeardownFailed => "Deactivation teardown failed.",
        DriverReasonCode.OperationTimedOut => "The operation timed out.",
        DriverReasonCode.ActivationReadbackFailed => "The driver did not confirm its callbacks and health after arming.",
        DriverReasonCode.CircuitBreakerHold => "Held after repeated failures; an operator START clears the hold.",
        DriverReasonCode.NotApplicable => "Not applicable.",
        DriverReasonCode.IdentityNameMismatch => "The manifest entry does not name the expected driver binary.",
        DriverReasonCode.IdentitySignerMissing => "The driver binary's signature names no signer.",
        DriverReasonCode.SafetyDrivenDeactivation => "Deactivated for safety: evidence authority could not be confirmed revoked.",
        _ => code.ToString(),
    };
}
