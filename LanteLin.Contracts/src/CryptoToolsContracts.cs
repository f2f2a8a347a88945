namespace LanteLin.Contracts;

/// <summary>
/// Request to hash a file, optionally against an expected hash value.
/// </summary>
public sealed record HashFileRequest(
    string Path,
    string? Expected = null);

/// <summary>
/// Result of a file hash computation. Sha1 and Md5 may be null. Match may be null, for example when no expected
/// value was supplied with the request.
/// </summary>
public sealed record HashFileResponse(
    string Sha256,
    string? Sha1,
    string? Md5,
    bool? Match,
    string? Error);

/// <summary>
/// File signature verification request.
/// </summary>
public sealed record VerifyFileSignatureRequest(string Path);

/// <summary>
/// Result of file signature verification. Signed is false when the file carries no signature.
/// </summary>
public sealed record VerifyFileSignatureResponse(
    bool Signed,
    string? Publisher,
    bool Valid,
    bool Expired,
    string? Thumbprint,
    string? Detail,
    string? Error);

/// <summary>
/// Certificate inspection request.
/// </summary>
public sealed record InspectCertificateRequest(string Path);

/// <summary>
/// Certificate metadata returned independently of signature verification.
/// </summary>
public sealed record InspectCertificateResponse(
    string? Subject,
    string? Issuer,
    DateTimeOffset? NotBefore,
    DateTimeOffset? NotAfter,
    bool Expired,
    string? Thumbprint,
    string? SignatureAlgorithm,
    string? ChainStatus,
    string? Error);
