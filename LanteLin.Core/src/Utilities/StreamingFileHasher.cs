/*
 * Reads the file once, in 1 MiB chunks, and feeds each chunk to SHA-256, SHA-1 and MD5 incremental
 * hashes. It returns three lowercase hex digests, and memory use stays at one buffer whatever the
 * file size.
 */
using System.Security.Cryptography;
using LanteLin.Contracts;
using LanteLin.Core.Utilities;

namespace LanteLin.Core.Utilities;

/// <summary>
/// Hashes a file with SHA-256 + SHA-1 + MD5 in ONE streaming pass (no full-file
/// buffering). Deterministic and read-only; needs only ordinary file read access.
/// </summary>
public sealed class StreamingFileHasher : IFileHasher
{
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes, used both for the read buffer and for the FileStream's own
    /// buffer.
    /// </summary>
    public const int BufferSize = 1 << 20;

    public async Task<(string Sha256, string Sha1, string Md5)> HashAsync(string path, CancellationToken cancellationToken)
    {
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[BufferSize];
        // FileShare.Read lets other readers open the file at the same time but not writers.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            // A read can return fewer bytes than the buffer holds, so only the first read bytes
            // are hashed.
            var span = buffer.AsSpan(0, read);
            sha256.AppendData(span);
            sha1.AppendData(span);
            md5.AppendData(span);
        }

        // Hex strings are 64, 40 and 32 characters long, the lengths CompareExpected uses to
        // choose an algorithm.
        return (
            Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant(),
            Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant(),
            Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant());
    }
}
