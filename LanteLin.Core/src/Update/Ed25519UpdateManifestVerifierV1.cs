/*
 * Decides whether a signed update manifest may be acted on, checking in a fixed order: structural
 * decode, schema, per-field formats, package URL and host allow-list, algorithm, key lookup, the
 * Ed25519 signature over the canonical bytes, and finally fit against the installed client. The
 * first failing check returns its own outcome and reason and stops; later checks never run. The
 * key set and host list are fixed at construction and only read. UpdateOrchestrator treats
 * NotAnUpgrade as up to date and any other non-authorized outcome as CouldNotVerify.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LanteLin.Core.Update;

/// <summary>
/// Ed25519 signature check across the pinned trust set.
/// </summary>
public sealed class Ed25519UpdateManifestVerifierV1 : IUpdateManifestVerifier
{
    /// <summary>
    /// Maps a manifest's keyId to raw public key bytes; only entries holding exactly 32 bytes are
    /// usable, others are reported as an unknown key.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _trustedPublicKeysByKeyId;
    /// <summary>
    /// Hosts a package URL may point at; matched ignoring case through a comparer passed at the
    /// lookup, not the set's own.
    /// </summary>
    private readonly IReadOnlySet<string> _allowedHosts;

    public Ed25519UpdateManifestVerifierV1(
        IReadOnlyDictionary<string, byte[]> trustedPublicKeysByKeyId,
        IReadOnlySet<string> allowedHosts)
    {
        _trustedPublicKeysByKeyId = trustedPublicKeysByKeyId ?? throw new ArgumentNullException(nameof(trustedPublicKeysByKeyId));
        _allowedHosts = allowedHosts ?? throw new ArgumentNullException(nameof(allowedHosts));
    }

    /// <summary>
    /// Returns a result holding a manifest only when every check passes, and throws only for a null
    /// client; an empty document yields Absent rather than Malformed.
    /// </summary>
    public UpdateManifestVerification Verify(ReadOnlySpan<byte> document, UpdateClientContext client)
    {
        ArgumentNullException.ThrowIfNull(client);

        if (document.Length == 0)
            return new(UpdateManifestOutcome.Absent, "No manifest presented.");

        // -- Format: structural well-formedness --
        if (!UpdateManifestCodecV1.TryReadSigned(document, out var signed, out var reason) || signed is null)
            return new(UpdateManifestOutcome.Malformed, reason);

        _ = UpdateManifestFieldsV1.RequiredManifestKeys;

        if (signed.Members["schemaVersion"] != "vg-upd-1")
            return new(UpdateManifestOutcome.UnsupportedSchema,
                $"Unsupported manifest schema '{signed.Members["schemaVersion"]}'.");

        var keyId = signed.Members["keyId"];
        var product = signed.Members["product"];
        var channel = signed.Members["channel"];
        var version = signed.Members["version"];
        var floor = signed.Members["minUpgradableFrom"];
        var upgradeCode = signed.Members["upgradeCode"];
        var releaseId = signed.Members["releaseId"];
        var sha256 = signed.Members["msiSha256"];
        var sizeText = signed.Members["msiSize"];
        var url = signed.Members["msiUrl"];
        var releasedText = signed.Members["releasedAt"];

        // Format checks run before any signature work, so a badly shaped field is reported as
        // Malformed even if the signature would also fail.
        if (!UpdateManifestFieldsV1.IsValidKeyId(keyId)) return Malformed("Malformed key id.");
        if (!UpdateManifestFieldsV1.IsValidProduct(product)) return Malformed("Malformed product.");
        if (!UpdateManifestFieldsV1.IsValidChannel(channel)) return Malformed("Malformed channel.");
        if (!UpdateManifestFieldsV1.IsValidVersion(version)) return Malformed("Malformed version.");
        if (!UpdateManifestFieldsV1.IsValidVersion(floor)) return Malformed("Malformed minUpgradableFrom.");
        if (!UpdateManifestFieldsV1.IsValidUpgradeCode(upgradeCode)) return Malformed("Malformed upgradeCode.");
        if (!UpdateManifestFieldsV1.IsValidReleaseId(releaseId)) return Malformed("Malformed releaseId.");
        if (!UpdateManifestFieldsV1.IsValidSha256(sha256)) return Malformed("Malformed msiSha256.");
        // Size and timestamp are parsed here and only these parsed values go into the returned
        // manifest; the other fields stay as text.
        if (!UpdateManifestFieldsV1.TryParseSize(sizeText, out var size)) return Malformed("Malformed msiSize.");
        if (!UpdateManifestFieldsV1.TryParseTimestamp(releasedText, out var released)) return Malformed("Malformed releasedAt.");

        // HTTPS is a signed field; the host allow-list is enforced as well.
        if (!UpdateManifestFieldsV1.IsValidHttpsUrl(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !_allowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            return new(UpdateManifestOutcome.InsecureOrDisallowedUrl,
                "Package URL must be HTTPS and on the governed host allow-list.");

        // -- Algorithm and key resolution --
        if (signed.Members["algorithm"] != "Ed25519")
            return new(UpdateManifestOutcome.UnsupportedAlgorithm,
                $"Unsupported signature algorithm '{signed.Members["algorithm"]}'.");

        // Ed25519 public keys are 32 bytes, so a null or wrongly sized entry is rejected here
        // instead of failing inside the signer.
        if (!_trustedPublicKeysByKeyId.TryGetValue(keyId, out var publicKey) || publicKey is null || publicKey.Length != 32)
            return new(UpdateManifestOutcome.UnknownKeyId, "Unknown or invalid update signing key.");

        // -- Signature over the canonical bytes --
        if (!VerifySignature(publicKey, signed.CanonicalManifestBytes, signed.Signature))
            return new(UpdateManifestOutcome.SignatureInvalid, "Signature verification failed.");

        // -- Scope and applicability (checked post-signature) --
        if (!string.Equals(product, client.Product, StringComparison.Ordinal))
            return new(UpdateManifestOutcome.ProductMismatch,
                $"Manifest is for product '{product}', this install is '{client.Product}'.");

        if (!string.Equals(channel, client.Channel, StringComparison.Ordinal))
            return new(UpdateManifestOutcome.ChannelMismatch,
                $"Manifest is for channel '{channel}', this install is on '{client.Channel}'.");

        var mUc = UpdateManifestFieldsV1.NormalizeUpgradeCode(upgradeCode);
        var iUc = UpdateManifestFieldsV1.NormalizeUpgradeCode(client.InstalledUpgradeCode);
        // Both codes are normalized before an ordinal compare, and a null from normalizing either
        // side counts as a mismatch.
        if (mUc is null || iUc is null || !string.Equals(mUc, iUc, StringComparison.Ordinal))
            return new(UpdateManifestOutcome.UpgradeCodeMismatch,
                "Manifest UpgradeCode does not match the installed product's UpgradeCode.");

        // The orchestrator reads this outcome as no newer release rather than a failure, so it
        // must stay distinct from the other rejections.
        if (!UpdateManifestFieldsV1.IsStrictUpgrade(version, client.InstalledVersion))
            return new(UpdateManifestOutcome.NotAnUpgrade,
                $"Manifest version '{version}' is not strictly newer than installed '{client.InstalledVersion}'.");

        if (!UpdateManifestFieldsV1.MeetsFloor(client.InstalledVersion, floor))
            return new(UpdateManifestOutcome.BelowMinimumFloor,
                $"Installed version '{client.InstalledVersion}' is below the manifest floor '{floor}'.");

        var manifest = new UpdateManifestV1(keyId, product, channel, version, floor,
            upgradeCode, releaseId, sha256, size, url, released);

        // The only return that carries a manifest, and the only one with an empty reason.
        return new(UpdateManifestOutcome.Authorized, string.Empty, manifest);
    }

    private static UpdateManifestVerification Malformed(string reason) => new(UpdateManifestOutcome.Malformed, reason);

    private static bool VerifySignature(byte[] publicKey, byte[] message, byte[] signature)
    {
        try
        {
            var verifier = new Ed25519Signer();
            // The key is read from offset 0 of the 32-byte array checked above.
            verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Argument and state errors from the signer become a plain false, so Verify reports
            // SignatureInvalid instead of throwing.
            return false;
        }
    }
}
