/*
 * Tests the signed update manifest verifier. The manifest helper sets every field to match the
 * client context except the package URL. The local Signed function signs the canonical bytes with
 * a test key and embeds that signature. Each case therefore changes one thing: the signature, the
 * host or the set of trusted keys.
 */
using LanteLin.Core.Update;

namespace LanteLin.Tests.Core.Update;

public sealed class ManifestVerifierTests
{
    private static readonly UpdateClientContext Client =
        new("quintessential", "stable", "1.0.0", "{B355B231-C3C0-4775-A828-2A0EDC8166E9}");

    private static UpdateManifestV1 Manifest(string msiUrl) => new(
        "test-upd-1", "quintessential", "stable", "1.1.0", "1.0.0", "{B355B231-C3C0-4775-A828-2A0EDC8166E9}",
        "rel-1.1.0", new string('c', 64), 1024, msiUrl, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));

    [Fact]
    public void Manifest_is_refused_when_unsigned_or_its_package_is_off_the_allowed_hosts()
    {
        var key = new Ed25519TestKey();
        // The only trusted key id is the one named in the manifest's first field, mapped to the
        // test key's public key; hosts come from the shipped allow list.
        var verifier = new Ed25519UpdateManifestVerifierV1(
            new Dictionary<string, byte[]> { ["test-upd-1"] = key.PublicKey }, UpdateEndpoint.AllowedHosts);
        byte[] Signed(UpdateManifestV1 m) => UpdateManifestCodecV1.WriteSigned(m, key.Sign(UpdateManifestCodecV1.CanonicalManifestBytes(m)));

        var governed = Manifest("https://" + UpdateApi.ProductionHost + "/packages/rel-1.1.0.msi");
        Assert.Equal(UpdateManifestOutcome.Authorized, verifier.Verify(Signed(governed), Client).Outcome);
        // A blank signature over the same manifest fails on the signature alone.
        Assert.Equal(UpdateManifestOutcome.SignatureInvalid,
            verifier.Verify(UpdateManifestCodecV1.WriteSigned(governed, new byte[64]), Client).Outcome);
        // This manifest is correctly signed, so the host check rejects it on its own.
        Assert.Equal(UpdateManifestOutcome.InsecureOrDisallowedUrl,
            verifier.Verify(Signed(Manifest("https://mirror.example.net/rel-1.1.0.msi")), Client).Outcome);
        // The pinned production anchor does not trust a test key.
        var production = new Ed25519UpdateManifestVerifierV1(UpdateTrustAnchor.Anchors(), UpdateEndpoint.AllowedHosts);
        Assert.Equal(UpdateManifestOutcome.UnknownKeyId, production.Verify(Signed(governed), Client).Outcome);
    }
}
