/*
 * Creates a self-signed RSA certificate, writes it to the scratch folder in both DER and PEM form,
 * and checks that the certificate inspector reads the same subject and thumbprint from each. It
 * also checks that a non-certificate file and a missing path come back with an Error set instead
 * of throwing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LanteLin.Service.Utilities;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Service;

public sealed class SecurityUtilityAdapterTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Certificate_inspection_reads_a_self_signed_certificate_and_reports_its_untrusted_chain()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=LanteLin Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity window starts a day in the past, so the certificate is already valid and
        // not expired when inspected.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        string der = Path.Combine(_dir.Path, "test.cer");
        File.WriteAllBytes(der, cert.Export(X509ContentType.Cert));
        string pem = _dir.File("test.pem", cert.ExportCertificatePem());
        var inspector = new WindowsCertificateInspector();

        foreach (var path in new[] { der, pem })
        {
            var r = inspector.Inspect(path);
            Assert.Null(r.Error);
            Assert.Equal("CN=LanteLin Test", r.Subject);
            Assert.Equal(cert.Thumbprint, r.Thumbprint);
            Assert.False(r.Expired);
            // A self-signed certificate has no trusted chain; only the absence of "Valid" is
            // asserted, not the exact status text.
            Assert.NotEqual("Valid", r.ChainStatus);
        }

        // A text file with a .cer name must still be rejected through Error.
        Assert.NotNull(inspector.Inspect(_dir.File("not-a-cert.cer", "hello")).Error);
        Assert.NotNull(inspector.Inspect(Path.Combine(_dir.Path, "missing.cer")).Error);
    }
}
