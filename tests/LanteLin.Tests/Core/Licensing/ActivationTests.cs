/*
 * Tests the import of a signed activation certificate with the clock fixed. A verifier holds a
 * test public key under a key id, and the activation service verifies imported text before storing
 * it. The license provider and the feature gate read the stored certificate, so they change only
 * after a valid import.
 */
using System.Text;
using LanteLin.Contracts;
using LanteLin.Core.Licensing;
using LanteLin.Core.Licensing.V2;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Tests.Core.Licensing;

public sealed class ActivationTests
{
    private static readonly DateTimeOffset Now = new(2026, 2, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The certificate is bound to this installation id, which the fake provider returns.
    /// </summary>
    private static readonly string InstallationId = new('a', 64);

    private sealed class FixedInstallationId : IInstallationIdProvider
    {
        public string GetInstallationId() => InstallationId;
    }

    [Fact]
    public async Task Import_stores_a_signed_certificate_and_refuses_a_tampered_or_unsigned_one()
    {
        using var dir = new ScratchFolder();
        var key = new Ed25519TestKey();
        var verifier = new Ed25519CertificateVerifierV2(
            new Dictionary<string, byte[]> { ["test-lic-1"] = key.PublicKey }, ProductFamily.LanteLinEndpoint);
        var store = new FileCertificateStore(Path.Combine(dir.Path, "activation.vglic"));
        var ids = new FixedInstallationId();
        var provider = new SignedCertificateLicenseProvider(store, verifier, ids, () => Now);
        var service = new LicenseActivationService(provider, ids, store, verifier, "1.0.0", null, null, () => Now);
        var features = new FeatureGate(provider, new EditionCatalog());

        var certificate = new CertificateV2("lic-0001", InstallationId, ProductFamily.LanteLinEndpoint,
            CertificateEdition.Business, "test-lic-1", Now.AddDays(-1), Now.AddDays(-1), Now.AddDays(365));
        // Signs the canonical certificate bytes and serialises the certificate plus its signature
        // as text.
        string signedText = Encoding.UTF8.GetString(CertificateCodecV2.WriteSigned(
            new SignedCertificateV2(certificate, key.Sign(CertificateCodecV2.CanonicalCertificateBytes(certificate)))));
        // The same certificate with a 64-byte signature that the key never produced.
        string unsignedText = Encoding.UTF8.GetString(CertificateCodecV2.WriteSigned(
            new SignedCertificateV2(certificate, new byte[64])));

        // Changing the license id after signing breaks the signature, so the import is refused.
        var tampered = await service.ImportCertificateAsync(new(signedText.Replace("lic-0001", "lic-0002")), default);
        Assert.False(tampered.Ok);
        var unsigned = await service.ImportCertificateAsync(new(unsignedText), default);
        Assert.False(unsigned.Ok);
        // Neither failed import wrote to the store, so the status stays NotActivated and no
        // features are enabled.
        Assert.Null(store.Load());
        Assert.Equal(LicenseStatus.NotActivated, unsigned.Status!.Status);
        Assert.Empty(features.EnabledFeatures);

        var imported = await service.ImportCertificateAsync(new(signedText), default);
        Assert.True(imported.Ok);
        Assert.True(imported.Status!.IsActivated);
        Assert.Equal(LicenseStatus.Active, provider.GetCurrentLicense().Status);
        // The Business edition, resolved through EditionCatalog, includes Quarantine.
        Assert.True(features.IsEnabled(FeatureId.Quarantine));
    }
}
