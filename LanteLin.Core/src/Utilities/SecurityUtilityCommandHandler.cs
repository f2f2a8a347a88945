/*
 * Handles hash, signature and certificate requests by checking the path and then handing the work
 * to the injected hasher or inspector. Hashing also enforces a size cap and turns most failures
 * into an error response, but a cancellation still propagates. CompareExpected chooses which
 * digest to compare by the length of the caller's expected string.
 */
using LanteLin.Contracts;
using LanteLin.Core.Utilities;

namespace LanteLin.Core.Utilities;

/// <summary>
/// File hash / signature / certificate utilities. Read-only evidence
/// calls; no engine, no scan, no flag. Hashing is guarded by a fail-closed
/// 2 GiB size limit.
/// </summary>
public sealed class SecurityUtilityCommandHandler : ISecurityUtilityCommandHandler
{
    public const long DefaultMaxHashBytes = 2147483648L; // 2 GiB, fail-closed guard

    private readonly IFileHasher _hasher;
    private readonly IFileSignatureInspector _signature;
    private readonly ICertificateInspector _certificate;
    private readonly long _maxHashBytes;

    public SecurityUtilityCommandHandler(IFileHasher hasher, IFileSignatureInspector signature,
        ICertificateInspector certificate, long maxHashBytes = DefaultMaxHashBytes)
    {
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _signature = signature ?? throw new ArgumentNullException(nameof(signature));
        _certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        // A zero or negative limit falls back to the default and never turns the cap off.
        _maxHashBytes = maxHashBytes > 0 ? maxHashBytes : DefaultMaxHashBytes;
    }

    public async Task<HashFileResponse> HashAsync(HashFileRequest request, CancellationToken cancellationToken)
    {
        // This check sits outside the try, so a null request throws instead of returning an error
        // response.
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return HashError("No file path supplied.");
            }

            var info = new FileInfo(request.Path);
            if (!info.Exists)
            {
                return HashError("File not found: " + request.Path);
            }
            if (info.Attributes.HasFlag(FileAttributes.Directory))
            {
                return HashError("Path is a directory, not a file.");
            }
            if (info.Length > _maxHashBytes)
            {
                // The limit is shown in whole MiB by integer division, so the default 2147483648 /
                // 1048576 gives "2048 MiB".
                return HashError($"File exceeds the {_maxHashBytes / (1024 * 1024)} MiB hashing limit.");
            }

            var (sha256, sha1, md5) = await _hasher.HashAsync(request.Path, cancellationToken).ConfigureAwait(false);

            bool? match = CompareExpected(request.Expected, sha256, sha1, md5);
            return new HashFileResponse(sha256, sha1, md5, match, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it. Any other exception becomes an error
            // response carrying its message.
            throw;
        }
        catch (Exception ex)
        {
            return HashError(ex.Message);
        }
    }

    public static bool? CompareExpected(string? expected, string sha256, string sha1, string md5)
    {
        if (string.IsNullOrWhiteSpace(expected))
        {
            return null;
        }

        // Trim removes outer whitespace, and only spaces are removed inside, so grouped hex such
        // as "ab cd ef ..." still matches.
        var cleaned = expected.Trim().Replace(" ", string.Empty);
        // 40 characters means SHA-1, 32 means MD5 and 64 means SHA-256, compared
        // case-insensitively. Any other length gives false, not null, so a wrong-length value
        // counts as a mismatch.
        return cleaned.Length switch
        {
            40 => string.Equals(cleaned, sha1, StringComparison.OrdinalIgnoreCase),
            32 => string.Equals(cleaned, md5, StringComparison.OrdinalIgnoreCase),
            64 => string.Equals(cleaned, sha256, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    public Task<VerifyFileSignatureResponse> VerifySignatureAsync(VerifyFileSignatureRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // File.Exists is false for directories too, so a directory path also gets the "File not
        // found" response.
        if (string.IsNullOrWhiteSpace(request.Path) || !System.IO.File.Exists(request.Path))
        {
            return Task.FromResult(new VerifyFileSignatureResponse(false, null, false, false, null, "File not found.", "File not found: " + request.Path));
        }

        return Task.FromResult(_signature.Inspect(request.Path));
    }

    public Task<InspectCertificateResponse> InspectCertificateAsync(InspectCertificateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Path) || !System.IO.File.Exists(request.Path))
        {
            return Task.FromResult(new InspectCertificateResponse(null, null, null, null, false, null, null, null, "File not found: " + request.Path));
        }

        return Task.FromResult(_certificate.Inspect(request.Path));
    }

    /// <summary>
    /// Every digest and the match result are null; only the message is set.
    /// </summary>
    private static HashFileResponse HashError(string message) =>
        new(null, null, null, null, message);
}
