/*
 * Reason codes for driver activation results and failures, plus a coarser set of categories.
 */
namespace LanteLin.Service.Drivers
{
    public enum DriverReasonCode
    {
        /// <summary>
        /// Ok is 0, so a default reason means success. Each later member takes the next number in
        /// declaration order, so inserting a member shifts the numbers of every member after it.
        /// </summary>
        Ok = 0,
        DeviceNotPresent,
        DeviceAccessDenied,
        DeviceQueryFailed,
        PackageIdentityUnobserved,
        ScmServiceAbsent,
        ScmQueryFailed,
        ScmConfigMismatch,
        AbiMismatch,
        ManifestUnavailable,
        ManifestInvalid,
        ManifestEntryMissing,
        BinaryNotFound,
        HashMismatch,
        SignatureInvalid,
        SignerNotTrusted,
        CapabilityMissing,
        OsNotSupported,
        SecureBootOff,
        HvciOff,
        HealthUnhealthy,
        ActivationAuthorityRefused,
        AuthorizationRequired,
        ServiceStartFailed,
        ServiceStopFailed,
        ActivationArmFailed,
        DeactivationTeardownFailed,
        OperationTimedOut,
        ActivationReadbackFailed,
        CircuitBreakerHold,
        NotApplicable,
        IdentityNameMismatch,
        IdentitySignerMissing,
        SafetyDrivenDeactivation,
    }

    /// <summary>
    /// Broad groups of reasons, such as observation, identity, capability, authority, transition,
    /// timeout, read-back and circuit breaker.
    /// </summary>
    public enum DriverReasonCategory
    {
        /// <summary>
        /// None is 0, the default category, matching the Ok reason.
        /// </summary>
        None = 0,
        Observation,
        Identity,
        Capability,
        Authority,
        Transition,
        Timeout,
        ReadBack,
        CircuitBreaker,
        NotApplicable,
    }
}
