using LanteLin.Contracts;

namespace LanteLin.Core.Utilities;

/// <summary>Hash, signature and certificate utilities of the control pipe.</summary>
public interface ISecurityUtilityCommandHandler
{
    Task<HashFileResponse> HashAsync(HashFileRequest request, CancellationToken cancellationToken);
    Task<VerifyFileSignatureResponse> VerifySignatureAsync(VerifyFileSignatureRequest request, CancellationToken cancellationToken);
    Task<InspectCertificateResponse> InspectCertificateAsync(InspectCertificateRequest request, CancellationToken cancellationToken);
}

/// <summary>Hashes a file once into SHA-256, SHA-1 and MD5 (lower-case hex).</summary>
public interface IFileHasher
{
    Task<(string Sha256, string Sha1, string Md5)> HashAsync(string path, CancellationToken cancellationToken);
}

/// <summary>Reads and verifies the digital signature of a file.</summary>
public interface IFileSignatureInspector
{
    VerifyFileSignatureResponse Inspect(string path);
}

/// <summary>Reads a certificate file and checks its chain.</summary>
public interface ICertificateInspector
{
    InspectCertificateResponse Inspect(string path);
}
