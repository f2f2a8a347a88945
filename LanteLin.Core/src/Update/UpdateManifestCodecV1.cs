using System.Text;
using System.Text.Json;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Core.Update;

/// <summary>
/// Canonical <c>vg-upd-1</c> signed-manifest wire codec. <b>Byte equality IS the contract</b>:
/// the Ed25519 signature covers exactly the canonical manifest bytes, not a parsed view of
/// them. The envelope is written byte-for-byte by this code and accepted only when it is
/// already in that exact form. No alternative spelling of a valid envelope exists: no
/// whitespace, no reordered member, nothing outside <c>manifest</c> and <c>signature</c>.
/// </summary>
public static class UpdateManifestCodecV1
{
    /// <summary>
    /// The exact UTF-8 bytes a signer signs and a consumer verifies: the canonical
    /// <c>manifest</c> object of the envelope, nothing more.
    /// </summary>
    public static byte[] CanonicalManifestBytes(UpdateManifestV1 m)
    {
        ArgumentNullException.ThrowIfNull(m);

        // TryReadSigned rebuilds the manifest through this same VgCanonicalJson.Object call and
        // demands byte equality, so renaming a key or changing how a value is formatted here
        // breaks verification of every manifest already signed.
        return VgCanonicalJson.Object(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = UpdateManifestV1.SchemaVersion,
            ["algorithm"] = UpdateManifestV1.Algorithm,
            ["keyId"] = m.KeyId,
            ["product"] = m.Product,
            ["channel"] = m.Channel,
            ["version"] = m.Version,
            ["minUpgradableFrom"] = m.MinUpgradableFrom,
            ["upgradeCode"] = m.UpgradeCode,
            ["releaseId"] = m.ReleaseId,
            ["msiSha256"] = m.MsiSha256,
            ["msiSize"] = UpdateManifestFieldsV1.FormatSize(m.MsiSize),
            ["msiUrl"] = m.MsiUrl,
            ["releasedAt"] = UpdateManifestFieldsV1.FormatTimestamp(m.ReleasedAt),
        });
    }

    /// <summary>
    /// Writes the exact <c>vg-upd-1</c> envelope for <paramref name="manifest"/> and its
    /// Ed25519 <paramref name="signature"/> (the signature over
    /// <see cref="CanonicalManifestBytes"/>), with the canonical manifest embedded verbatim.
    /// </summary>
    public static byte[] WriteSigned(UpdateManifestV1 manifest, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The reader rejects any signature that is not exactly 64 bytes, so this check stops the
        // writer from emitting an envelope the reader would refuse.
        if (signature is null || signature.Length != UpdateManifestFieldsV1.SignatureByteLength)
        {
            throw new ArgumentException(
                $"Signature must be exactly {UpdateManifestFieldsV1.SignatureByteLength} bytes.",
                nameof(signature));
        }

        // The signature is base64'd with the same Convert.ToBase64String used by the reader's
        // canonical check, so the written form always round-trips.
        return ComposeEnvelope(CanonicalManifestBytes(manifest), Convert.ToBase64String(signature));
    }

    private static byte[] ComposeEnvelope(byte[] canonicalManifest, string signatureBase64)
    {
        // These literal bytes are the only accepted envelope shape. The reader compares the whole
        // document against this output, so adding whitespace or swapping member order would reject
        // every issued document.
        var prefix = StrictUtf8.GetBytes("{\"manifest\":");
        // Standard base64 contains only A-Z, a-z, 0-9, '+', '/' and '=', none of which need JSON
        // escaping, so plain concatenation yields a valid string literal.
        var suffix = StrictUtf8.GetBytes(",\"signature\":\"" + signatureBase64 + "\"}");
        var result = new byte[prefix.Length + canonicalManifest.Length + suffix.Length];
        Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
        Buffer.BlockCopy(canonicalManifest, 0, result, prefix.Length, canonicalManifest.Length);
        Buffer.BlockCopy(suffix, 0, result, prefix.Length + canonicalManifest.Length, suffix.Length);
        return result;
    }

    /// <summary>
    /// STRUCTURE ONLY: admits the envelope <i>iff</i> it is exactly the canonical form
    /// (byte equality against the re-serialization of the embedded manifest), carries
    /// exactly the 13 schema members, and holds a canonical base64 64-byte signature.
    /// The signature itself is not verified here, because this method has no key.
    /// </summary>
    public static bool TryReadSigned(
        ReadOnlySpan<byte> utf8,
        out RawSignedUpdateManifest? parsed,
        out string reason)
    {
        parsed = null;
        reason = string.Empty;

        // An empty input is reported here instead of surfacing as a reader exception.
        if (utf8.Length == 0)
        {
            reason = "Empty document.";
            return false;
        }

        var members = new Dictionary<string, string>(StringComparer.Ordinal);
        string signatureBase64;

        try
        {
            // The envelope needs only two levels of nesting; the depth cap makes deeper input fail
            // fast as a JsonException, which is caught below.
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

            var sawManifest = false;
            var sawSignature = false;
            var rawSignature = string.Empty;

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    reason = "Malformed document structure.";
                    return false;
                }

                // A null name becomes empty and then falls into the unexpected-member branch.
                var name = reader.GetString() ?? string.Empty;

                if (name == "manifest")
                {
                    if (sawManifest)
                    {
                        reason = "Duplicate 'manifest' member.";
                        return false;
                    }

                    sawManifest = true;
                    // A failure inside the manifest object leaves its own reason; it is passed
                    // through unchanged.
                    if (!TryReadManifestObject(ref reader, members, out reason))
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

                    rawSignature = reader.GetString() ?? string.Empty;
                }
                else
                {
                    reason = $"Unexpected member '{name}' in the document root.";
                    return false;
                }
            }

            if (reader.TokenType != JsonTokenType.EndObject)
            {
                reason = "Truncated document.";
                return false;
            }

            // Read() returns false once the data is consumed; nothing may follow.
            if (reader.Read())
            {
                reason = "Trailing content after the document.";
                return false;
            }

            // Duplicates were rejected inside the loop, so this only catches a missing member,
            // including the empty object {}.
            if (!sawManifest || !sawSignature)
            {
                reason = "Document must contain exactly 'manifest' and 'signature'.";
                return false;
            }

            // Assigned only on the success path, so signatureBase64 is definitely assigned after
            // the try.
            signatureBase64 = rawSignature;
        }
        catch (JsonException ex)
        {
            reason = "Not well-formed JSON: " + ex.Message;
            return false;
        }

        // Manifest member set is exact – no member may be added, removed or renamed.
        if (!members.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(
                UpdateManifestFieldsV1.RequiredManifestKeys))
        {
            reason = "Manifest members do not match the schema exactly.";
            return false;
        }

        byte[] signatureBytes;
        try
        {
            // FromBase64String tolerates some spellings, such as embedded whitespace, that the
            // round-trip comparison below then rejects.
            signatureBytes = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            reason = "Signature is not valid base64.";
            return false;
        }

        // One signature representation: the exact padded form.
        if (!string.Equals(
                Convert.ToBase64String(signatureBytes),
                signatureBase64,
                StringComparison.Ordinal))
        {
            reason = "Signature is not canonical base64.";
            return false;
        }

        // The length is checked after the canonical check, so a wrong-length but well-formed value
        // gets the length reason.
        if (signatureBytes.Length != UpdateManifestFieldsV1.SignatureByteLength)
        {
            reason = $"Signature must be exactly {UpdateManifestFieldsV1.SignatureByteLength} bytes.";
            return false;
        }

        // Re-serializing the embedded members through the canonical writer exposes any
        // reordered or differently spelled member as non-canonical below.
        byte[] canonicalManifest;
        try
        {
            // The members come straight from the wire here. Only encoding failures become reasons;
            // any other exception type propagates to the caller.
            canonicalManifest = VgCanonicalJson.Object(members);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            reason = "Manifest members cannot be canonically encoded: " + ex.Message;
            return false;
        }

        // This is the final gate. Any escaping, spacing or member order that differs from what the
        // writer produces fails here. Field grammars are not checked by this method.
        if (!utf8.SequenceEqual(ComposeEnvelope(canonicalManifest, signatureBase64)))
        {
            reason = "Document is not in canonical form.";
            return false;
        }

        // The canonical bytes are handed out so a verifier checks the signature over exactly what
        // was compared, not over a fresh re-serialization.
        parsed = new RawSignedUpdateManifest(members, signatureBytes, canonicalManifest);
        return true;
    }

    private static bool TryReadManifestObject(
        ref Utf8JsonReader reader,
        Dictionary<string, string> members,
        out string reason)
    {
        reason = string.Empty;

        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            reason = "'manifest' must be a JSON object.";
            return false;
        }

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                reason = "Malformed manifest structure.";
                return false;
            }

            var name = reader.GetString() ?? string.Empty;
            if (!reader.Read() || reader.TokenType != JsonTokenType.String)
            {
                reason = $"Manifest member '{name}' must be a JSON string.";
                return false;
            }

            // Repeating a key is rejected even when the repeated value is identical, so the member
            // set seen by the schema check is never silently collapsed.
            if (!members.TryAdd(name, reader.GetString() ?? string.Empty))
            {
                reason = $"Duplicate manifest member '{name}'.";
                return false;
            }
        }

        if (reader.TokenType != JsonTokenType.EndObject)
        {
            reason = "Truncated manifest object.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Throws on invalid data instead of substituting characters, and emits no BOM, so the envelope
    /// bytes are deterministic.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
