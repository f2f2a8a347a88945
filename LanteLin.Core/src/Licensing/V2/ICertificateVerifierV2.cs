namespace LanteLin.Core.Licensing.V2;

/// <summary>Offline verification of a v2 licence certificate against this installation.</summary>
public interface ICertificateVerifierV2
{
    CertificateVerificationV2 Verify(ReadOnlySpan<byte> document, InstallationIdentity identity, DateTimeOffset nowUtc);
}
