using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Core.Licensing.V2;

/// <summary>
/// Ed25519 (RFC 8032) verification for v2 licence certificates.
/// Signature verification runs over the certificate's exact canonical bytes via the
/// BouncyCastle provider. Key selection is by the certificate's
/// own <c>keyId</c> against the verifier's trusted key map; no network is involved.
/// </summary>
/// <remarks>
/// The verifier is given the installation identity as a parameter rather than resolving
/// environment state itself — environment access is the caller's concern (and trivially
/// injectable in tests). <see cref="Verify"/> validates in a fixed order and returns the
/// first failing condition; see <see cref="CertificateOutcome"/> for the contract.
/// </remarks>
public sealed class Ed25519CertificateVerifierV2 : ICertificateVerifierV2
{
    /// <summary>
    /// Bounded forward/backward tolerance for time predicates. A certificate whose
    /// <c>notBefore</c> is at most this far ahead of the verifier's clock still validates —
    /// absorbing that skew is the point of the allowance.
    /// </summary>
    public static readonly TimeSpan DefaultSkewTolerance = TimeSpan.FromMinutes(5);

    private readonly IReadOnlyDictionary<string, byte[]> _trustedPublicKeysByKeyId;
    private readonly TimeSpan _skew;
    private readonly ProductFamily _expectedFamily;

    public Ed25519CertificateVerifierV2(
        IReadOnlyDictionary<string, byte[]> trustedPublicKeysByKeyId,
        ProductFamily expectedFamily = ProductFamily.UnifiedGuardia,
        TimeSpan? skewTolerance = null)
    {
        _trustedPublicKeysByKeyId = trustedPublicKeysByKeyId
            ?? throw new ArgumentNullException(nameof(trustedPublicKeysByKeyId));
        _expectedFamily = expectedFamily;
        _skew = skewTolerance ?? DefaultSkewTolerance;
    }

    public CertificateVerificationV2 Verify(
        ReadOnlySpan<byte> document,
        InstallationIdentity identity,
        DateTimeOffset nowUtc)
    {
        // Only the identity is null-checked here; an empty document is its own outcome below, not
        // an error, and it is checked before any decode so it never reports as Malformed.
        ArgumentNullException.ThrowIfNull(identity);

        // Absence is a distinct outcome.
        if (document.Length == 0)
        {
            return new CertificateVerificationV2(CertificateOutcome.Absent,
                "No certificate presented.");
        }

        // 1. Strong decode.
        if (!CertificateCodecV2.TryReadSigned(document, out var signed, out var decodeError)
            || signed is null)
        {
            // A successful read with a null result is treated as malformed too, so every later
            // step can rely on signed being non-null.
            return new CertificateVerificationV2(CertificateOutcome.Malformed, decodeError);
        }

        // 2. Schema version gate.
        if (signed.Members["schemaVersion"] != "vg-lic-3")
        {
            return new CertificateVerificationV2(CertificateOutcome.UnsupportedSchema,
                $"Unsupported certificate schema '{signed.Members["schemaVersion"]}'.");
        }

        // 3. Structurally validate the fields needed before the signature (we need keyId to
        //    look up the key; we need identity/edition/chronology for later checks).
        if (!CertificateFieldsV2.IsValidKeyId(signed.Members["keyId"]))
        {
            return new CertificateVerificationV2(CertificateOutcome.Malformed, "Malformed key id.");
        }
        if (!CertificateFieldsV2.IsValidLicenseId(signed.Members["licenseId"]))
        {
            return new CertificateVerificationV2(CertificateOutcome.Malformed, "Malformed licence id.");
        }
        if (!CertificateFieldsV2.IsValidInstallationId(signed.Members["installationId"]))
        {
            return new CertificateVerificationV2(CertificateOutcome.Malformed, "Malformed installation id.");
        }
        if (!CertificateFieldsV2.TryParseEdition(signed.Members["edition"], out var edition))
        {
            return new CertificateVerificationV2(CertificateOutcome.Malformed,
                $"Unknown or non-encodable edition identity '{signed.Members["edition"]}'.");
        }
        if (!CertificateFieldsV2.TryParseProductFamily(signed.Members["productFamily"],
                out var productFamily))
        {
            return new CertificateVerificationV2(CertificateOutcome.Malformed,
                $"Unknown product family '{signed.Members["productFamily"]}'.");
        }
        if (!CertificateFieldsV2.TryParseTimestamp(signed.Members["issuedAt"], out var issuedAt)
            || !CertificateFieldsV2.TryParseTimestamp(signed.Members["notBefore"], out var notBefore)
            || !CertificateFieldsV2.TryParseTimestamp(signed.Members["expiresAt"], out var expiresAt))
        {
            return new CertificateVerificationV2(CertificateOutcome.Malformed,
                "Timestamps must use the normative representation yyyy-MM-ddTHH:mm:ssZ.");
        }

        // 4. Algorithm gate (before key lookup: an unimplemented algorithm is a clean named
        //    outcome, never a guess).
        if (signed.Members["algorithm"] != "Ed25519")
        {
            return new CertificateVerificationV2(CertificateOutcome.UnsupportedAlgorithm,
                $"Unsupported signature algorithm '{signed.Members["algorithm"]}'.");
        }

        // 5. Key lookup.
        if (!_trustedPublicKeysByKeyId.TryGetValue(signed.Members["keyId"], out var publicKey)
            || publicKey is null || publicKey.Length != 32)
        {
            return new CertificateVerificationV2(CertificateOutcome.UnknownKeyId,
                "Unknown or invalid signing key.");
        }

        // 6. Signature, over the exact canonical bytes between the delimiters.
        if (!VerifySignature(publicKey, signed.CanonicalCertificateBytes, signed.Signature))
        {
            return new CertificateVerificationV2(CertificateOutcome.SignatureInvalid,
                "Signature verification failed.");
        }

        // 7. Product-family binding: this host only understands its own family. A certificate
        //    of another (known) family must not validate here.
        if (productFamily != _expectedFamily)
        {
            return new CertificateVerificationV2(CertificateOutcome.ProductFamilyMismatch,
                $"Certificate is for product family '{CertificateFieldsV2.TryFormatProductFamily(productFamily)}'," +
                $" this build is '{CertificateFieldsV2.TryFormatProductFamily(_expectedFamily)}'.");
        }

        // 8. Chronology sanity.
        if (issuedAt > notBefore || notBefore >= expiresAt)
        {
            return new CertificateVerificationV2(CertificateOutcome.InvalidChronology,
                "Validity fields must satisfy issuedAt <= notBefore < expiresAt.");
        }

        // 9. Installation binding.
        if (!identity.IsEstablished)
        {
            return new CertificateVerificationV2(CertificateOutcome.InstallationIdentityUnavailable,
                $"Installation identity could not be established: {identity.Cause}");
        }
        if (!string.Equals(signed.Members["installationId"], identity.Id,
                StringComparison.Ordinal))
        {
            return new CertificateVerificationV2(CertificateOutcome.InstallationMismatch,
                "Certificate is bound to a different installation.");
        }

        // 10. Time with bounded skew tolerance.
        if (nowUtc < notBefore - _skew)
        {
            return new CertificateVerificationV2(CertificateOutcome.NotYetValid,
                "Certificate is not yet valid.",
                edition, productFamily, notBefore, expiresAt);
        }
        if (nowUtc >= expiresAt + _skew)
        {
            return new CertificateVerificationV2(CertificateOutcome.Expired,
                "Certificate has expired.",
                edition, productFamily, notBefore, expiresAt);
        }

        // An empty detail marks success. Edition, family and window are returned only for Valid,
        // NotYetValid and Expired, the outcomes reached after every structural and binding check.
        return new CertificateVerificationV2(CertificateOutcome.Valid, string.Empty,
            edition, productFamily, notBefore, expiresAt);
    }

    /// <summary>
    /// Construction or verification errors from the signer are reported as a failed signature,
    /// never as an exception, so Verify returns an outcome for any input.
    /// </summary>
    private static bool VerifySignature(byte[] publicKey, byte[] message, byte[] signature)
    {
        try
        {
            var verifier = new Ed25519Signer();
            // The offset is 0 and the caller has already checked that the key is exactly 32 bytes.
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
