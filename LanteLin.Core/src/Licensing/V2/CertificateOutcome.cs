namespace LanteLin.Core.Licensing.V2;

/// <summary>
/// The outcome of <see cref="ICertificateVerifierV2.Verify"/>: Valid, or the first check that failed.
/// </summary>
public enum CertificateOutcome
{
    Valid,
    Absent,
    Malformed,
    UnsupportedSchema,
    UnsupportedAlgorithm,
    UnknownKeyId,
    SignatureInvalid,
    ProductFamilyMismatch,
    InvalidChronology,
    InstallationIdentityUnavailable,
    InstallationMismatch,
    NotYetValid,
    Expired,
}
