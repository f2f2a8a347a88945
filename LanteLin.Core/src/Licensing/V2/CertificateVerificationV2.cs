using System;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Core.Licensing.V2
{
  // Result of a structured certificate verification. The outcome determines what we
  // tell the daemon about what it should do based on how the certificate was validated.
  public sealed record CertificateVerificationV2(
    // If not valid this won't be equal to CertificateOutcome.Valid.
    // Must be either Expired, FormatVersionUnsupported, Corrupt, InstallationMismatch,
    // InstallationIdentityUnavailable or Untrusted.
    CertificateOutcome Outcome,

    // If not valid, the canonical refusal cause. It'll be equal to string.Empty
    // if it is valid.
    string Reason,
    // Verifier determines it.
    CertificateEdition Edition = CertificateEdition.NotSpecified,
    // Verifier determines it.
    ProductFamily ProductFamily = ProductFamily.NotSpecified,

    // Validity window metadata, to know why a certificate is invalid.
    DateTimeOffset? NotBefore = null,
    DateTimeOffset? ExpiresAt = null)
  {

    /// <summary>
    /// Derived only from Outcome; Reason, Edition and dates are not consulted.
    /// </summary>
    public bool IsValid => Outcome == CertificateOutcome.Valid;
  }
}
