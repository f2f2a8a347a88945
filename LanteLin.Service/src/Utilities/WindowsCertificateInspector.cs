using System.Security.Cryptography.X509Certificates;
using LanteLin.Contracts;
using LanteLin.Core.Utilities;

namespace LanteLin.Service.Utilities;

/// <summary>
/// Reads a certificate file (DER or PEM) and builds its chain against the machine's trust store
/// without fetching revocation lists. Works on every OS.
/// </summary>
public sealed class WindowsCertificateInspector : ICertificateInspector
{
    public InspectCertificateResponse Inspect(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Failed("File not found.");
        X509Certificate2 cert;
        try
        {
            cert = X509CertificateLoader.LoadCertificateFromFile(path);
        }
        catch (Exception ex)
        {
            return Failed("Not a readable certificate: " + ex.Message);
        }

        using (cert)
        {
            string chainStatus;
            try
            {
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chainStatus = chain.Build(cert)
                    ? "Valid"
                    : string.Join(", ", chain.ChainStatus.Select(s => s.Status.ToString()).Distinct());
            }
            catch (Exception ex)
            {
                chainStatus = "Unknown: " + ex.Message;
            }

            var notAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            return new InspectCertificateResponse(
                cert.Subject, cert.Issuer,
                new DateTimeOffset(cert.NotBefore.ToUniversalTime(), TimeSpan.Zero), notAfter,
                notAfter < DateTimeOffset.UtcNow, cert.Thumbprint,
                cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value, chainStatus, null);
        }
    }

    private static InspectCertificateResponse Failed(string error) =>
        new(null, null, null, null, false, null, null, null, error);
}
