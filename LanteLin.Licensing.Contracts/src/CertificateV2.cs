/*
 * Record of an issued certificate's fields, which the codec canonicalises together with these two
 * constants before signing and fingerprinting.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LanteLin.Licensing.Contracts;

public sealed record CertificateV2(
    string LicenseId,
    string InstallationId,
    ProductFamily ProductFamily,
    CertificateEdition Edition,
    string KeyId,
    DateTimeOffset IssuedAt,
    DateTimeOffset NotBefore,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Written into every canonical certificate, so changing it changes every fingerprint.
    /// </summary>
    public const string SchemaVersion = "vg-lic-3";
    public const string Algorithm = "Ed25519";
}
