using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanteLin.Licensing.Contracts;

/// <summary>
/// Encoding and strict parsing share ComposeEnvelope, so any change to the envelope layout changes
/// both what is written and what is accepted.
/// </summary>
public static class CertificateCodecV2
{
    /// <summary>
    /// The canonical bytes of an issued certificate: sorted keys, no whitespace,
    /// ASCII. Signing, verification and the file a third party receives all hold
    /// these exact bytes.
    /// </summary>
    public static byte[] CanonicalCertificateBytes(CertificateV2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Both format calls run before any bytes are built, so an edition or family value with no
        // encoded form never produces a certificate.
        var edition = CertificateFieldsV2.TryFormatEdition(certificate.Edition)
            ?? throw new ArgumentException($"Edition '{certificate.Edition}' cannot be encoded in a certificate.", nameof(certificate));
        var family = CertificateFieldsV2.TryFormatProductFamily(certificate.ProductFamily)
            ?? throw new ArgumentException($"Product family '{certificate.ProductFamily}' cannot be encoded in a certificate.", nameof(certificate));

        // Every value is a string, including timestamps, so the install value never depends on how
        // a number would be printed.
        return VgCanonicalJson.Object(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = CertificateV2.SchemaVersion,
            ["algorithm"]     = CertificateV2.Algorithm,
            ["keyId"]         = certificate.KeyId,
            ["licenseId"]     = certificate.LicenseId,
            ["installationId"]= certificate.InstallationId,
            ["productFamily"] = family,
            ["edition"]       = edition,
            ["issuedAt"]      = CertificateFieldsV2.FormatTimestamp(certificate.IssuedAt),
            ["notBefore"]     = CertificateFieldsV2.FormatTimestamp(certificate.NotBefore),
            ["expiresAt"]     = CertificateFieldsV2.FormatTimestamp(certificate.ExpiresAt),
        });
    }

    /// <summary>
    /// The install value: SHA-256 over the canonical certificate bytes, lowercase
    /// hex. A third party records this string and the operator recognises it later
    /// by computing the same function over the file in front of them.
    /// </summary>
    public static string Fingerprint(CertificateV2 certificate)
        => Fingerprint(CanonicalCertificateBytes(certificate));

    /// <summary>
    /// Lowercasing matters because the install value is compared as a string; an uppercase form
    /// would be a different value for the same bytes.
    /// </summary>
    public static string Fingerprint(ReadOnlySpan<byte> canonicalCertificateBytes)
        => Convert.ToHexString(SHA256.HashData(canonicalCertificateBytes)).ToLowerInvariant();

    /// <summary>
    /// Encodes a signed certificate as a single JSON document. The certificate is
    /// embedded already canonicalised, so the bytes a verifier hashes are exactly
    /// the bytes the server signed, regardless of how the consumer later
    /// re-serialises the document.
    /// </summary>
    public static byte[] WriteSigned(SignedCertificateV2 signed)
    {
        ArgumentNullException.ThrowIfNull(signed);
        // Only a 64-byte signature is written; the parser rejects any other length, so a file
        // written here always reads back.
        if (signed.Signature is not { Length: 64 })
        {
            throw new ArgumentException($"Signature must be exactly {64} bytes.", nameof(signed));
        }

        var canonical = CanonicalCertificateBytes(signed.Certificate);
        return ComposeEnvelope(canonical, Convert.ToBase64String(signed.Signature));
    }

    // Strict UTF-8 everywhere. The default instance replaces invalid sequences
    // with U+FFFD, which would turn corrupt input into a different string and
    // could make it collide with a canonical one.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static byte[] ComposeEnvelope(byte[] canonicalCertificate, string signatureBase64)
    {
        // The head and tail are fixed bytes with no whitespace, and the parser rebuilds the
        // document from the same pieces, so any change here must keep both in step.
        var head = StrictUtf8.GetBytes("{\"certificate\":");
        var tail = StrictUtf8.GetBytes(",\"signature\":\"" + signatureBase64 + "\"}");
        var output = new byte[head.Length + canonicalCertificate.Length + tail.Length];
        Buffer.BlockCopy(head, 0, output, 0, head.Length);
        Buffer.BlockCopy(canonicalCertificate, 0, output, head.Length, canonicalCertificate.Length);
        Buffer.BlockCopy(tail, 0, output, head.Length + canonicalCertificate.Length, tail.Length);
        return output;
    }

    /// <summary>
    /// Parses a delivered signed-certificate document.
    ///
    /// It checks syntax, requires the certificate members to match the schema's
    /// key set exactly, decodes the signature and requires the whole document to
    /// be in canonical form. It does NOT verify the signature -- a caller that
    /// stops here has not caught a forged certificate.
    /// </summary>
    public static bool TryReadSigned(
        ReadOnlySpan<byte> utf8,
        out RawSignedCertificateV2? parsed,
        out string reason)
    {
        parsed = null;
        reason = string.Empty;

        if (utf8.Length == 0)
        {
            reason = "Empty document.";
            return false;
        }

        var certificateMembers = new Dictionary<string, string>(StringComparer.Ordinal);
        string? signatureBase64 = null;

        try
        {
            // The depth limit is kept small because a valid document is only the root object plus
            // the certificate object inside it.
            var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4,
            });

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                reason = "Document root must be a JSON object.";
                return false;
            }

            var sawCertificate = false;
            var sawSignature = false;

            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    reason = "Malformed document structure.";
                    return false;
                }

                var name = reader.GetString()!;
                // Member names are compared ordinally, so a differently cased "Certificate" is
                // treated as an unexpected member.
                if (name == "certificate")
                {
                    if (sawCertificate)
                    {
                        reason = "Duplicate 'certificate' member.";
                        return false;
                    }
                    sawCertificate = true;
                    if (!TryReadCertificateObject(ref reader, certificateMembers, out reason))
                    {
                        return false;
                    }
                }
                else if (name == "signature")
                {
                    if (sawSignature)
                    {
                        reason = "Duplicate 'signature' member.";
                        return false;
                    }
                    sawSignature = true;
                    if (!reader.Read() || reader.TokenType != JsonTokenType.String)
                    {
                        reason = "'signature' must be a JSON string.";
                        return false;
                    }
                    signatureBase64 = reader.GetString();
                }
                else
                {
                    reason = $"Unexpected member '{name}' in the document root.";
                    return false;
                }
            }

            // The loop also exits when Read returns false, so a document that stops before its
            // closing brace is caught here.
            if (reader.TokenType != JsonTokenType.EndObject)
            {
                reason = "Truncated document.";
                return false;
            }
            // A further token after the root object means two documents were joined together; that
            // is rejected here.
            if (reader.Read())
            {
                reason = "Trailing content after the document.";
                return false;
            }
            if (!sawCertificate || !sawSignature)
            {
                reason = "Document must contain exactly 'certificate' and 'signature'.";
                return false;
            }
        }
        catch (JsonException ex)
        {
            reason = "Not well-formed JSON: " + ex.Message;
            return false;
        }

        // The dictionary has no duplicate keys, so an equal set means every required key appears
        // exactly once and nothing else is present.
        if (!certificateMembers.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(CertificateFieldsV2.RequiredCertificateKeys))
        {
            reason = "Certificate members do not match the schema exactly.";
            return false;
        }

        byte[] signature;
        try
        {
            // The reader has already confirmed that 'signature' was present and was a string, so
            // the null-forgiving operator holds here.
            signature = Convert.FromBase64String(signatureBase64!);
        }
        catch (FormatException)
        {
            reason = "Signature is not valid base64.";
            return false;
        }

        // Standard base64 is not unique: several character sequences decode to the
        // same bytes (padding bits that have to be zero, different line wrapping).
        // Accepting every decodable spelling would mean one signed certificate has
        // many valid files. Require the canonical spelling.
        if (!string.Equals(Convert.ToBase64String(signature), signatureBase64, StringComparison.Ordinal))
        {
            reason = "Signature is not canonical base64.";
            return false;
        }
        // The length is checked after the canonical spelling check, so a correctly spelled but
        // wrong-sized signature still fails here.
        if (signature.Length != 64)
        {
            reason = $"Signature must be exactly {64} bytes.";
            return false;
        }

        byte[] canonical;
        try
        {
            // The encoder may reject values that were accepted as JSON strings; those failures
            // become a false result instead of an exception.
            canonical = VgCanonicalJson.Object(certificateMembers);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            reason = "Certificate members cannot be canonically encoded: " + ex.Message;
            return false;
        }

        // Rebuilding the document from its parsed parts and requiring an exact byte match rejects
        // whitespace, a different member order, escaping differences and an initial byte-order
        // mark. The result is that each certificate has exactly one accepted file.
        var recomposed = ComposeEnvelope(canonical, signatureBase64!);
        if (!utf8.SequenceEqual(recomposed))
        {
            reason = "Document is not in canonical form.";
            return false;
        }

        // The stored canonical bytes are the ones just matched against the input, so a verifier
        // hashes exactly what was delivered.
        parsed = new RawSignedCertificateV2(
            certificateMembers,
            signature,
            canonical);
        return true;
    }

    private static bool TryReadCertificateObject(
        ref Utf8JsonReader reader,
        Dictionary<string, string> members,
        out string reason)
    {
        reason = string.Empty;
        // The certificate value must be an object; a string or number here is reported as a schema
        // error, not a JSON syntax error.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            reason = "'certificate' must be a JSON object.";
            return false;
        }

        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                reason = "Malformed certificate structure.";
                return false;
            }
            var name = reader.GetString()!;

            if (!reader.Read() || reader.TokenType != JsonTokenType.String)
            {
                reason = $"Certificate member '{name}' must be a JSON string.";
                return false;
            }
            // TryAdd rejects a repeated key that most JSON readers would silently let overwrite
            // the earlier value.
            if (!members.TryAdd(name, reader.GetString()!))
            {
                reason = $"Duplicate certificate member '{name}'.";
                return false;
            }
        }

        if (reader.TokenType != JsonTokenType.EndObject)
        {
            reason = "Truncated certificate object.";
            return false;
        }
        return true;
    }
}
