using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanteLin.Core.Tamper;

/// <summary>
/// Real fingerprinter: a SHA-256 of a file's bytes, plus its size and mtime. A directory
/// asset is fingerprinted by a digest of its immediate children's names, sizes, and mtimes — not
/// a recursive hash of every file inside it, which would make a periodic pass unboundedly
/// expensive for a tool directory that holds thousands of files. That means an in-place edit to a
/// nested file does <i>not</i> change a directory asset's hash; that limitation is deliberate and
/// is what per-file assets exist to cover.
///
/// A path that does not exist fingerprints as <c>Exists=false</c> rather than throwing — an absent
/// asset is a valid, reportable state, and the differ distinguishes it from a present one.
/// </summary>
public sealed class FileTamperFingerprinter : ITamperFingerprinter
{
    public TamperAssetFingerprint Fingerprint(TamperAsset asset)
    {
        System.ArgumentNullException.ThrowIfNull(asset);

        try
        {
            // A file is checked before a directory; a path that is neither, or that vanishes
            // between the check and the open, becomes the Exists=false fingerprint.
            if (File.Exists(asset.Path))
            {
                var info = new FileInfo(asset.Path);
                using var stream = File.OpenRead(asset.Path);
                // Hashing streams the file, so memory stays flat regardless of file size; the hex
                // string is upper-case, 64 characters.
                string hash = Convert.ToHexString(SHA256.HashData(stream));
                return new TamperAssetFingerprint(
                    asset.Id, asset.Path, asset.Category, Exists: true,
                    Sha256: hash,
                    Size: info.Length,
                    ModifiedUtc: new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
            }

            if (Directory.Exists(asset.Path))
            {
                return FingerprintDirectoryShallow(asset);
            }
        }
        catch
        {
            // Fall through to the Exists=false fingerprint below. A fingerprinter that throws
            // would abort the whole pass for one unreadable asset, which is the wrong trade.
        }

        return new TamperAssetFingerprint(asset.Id, asset.Path, asset.Category, Exists: false,
            Sha256: null, Size: 0, ModifiedUtc: null);
    }

    /// <summary>
    /// Each line is "name|length|ticks", e.g. "a.dll|4096|638000000000000000". Renaming, resizing
    /// or touching a direct child changes the hash, while adding a subdirectory alone does not.
    /// </summary>
    private static TamperAssetFingerprint FingerprintDirectoryShallow(TamperAsset asset)
    {
        var builder = new StringBuilder();
        long total = 0;
        // Case-insensitive ordering, matching NTFS, so the digest does not depend on enumeration order.
        foreach (string child in Directory.EnumerateFiles(asset.Path).OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase))
        {
            var childInfo = new FileInfo(child);
            builder.Append(Path.GetFileName(child)).Append('|').Append(childInfo.Length).Append('|')
                   .Append(childInfo.LastWriteTimeUtc.Ticks).Append('\n');
            // Size is the sum of direct children only, never nested content. An empty
            // directory hashes the empty string and reports size 0.
            total += childInfo.Length;
        }
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
        var dirInfo = new DirectoryInfo(asset.Path);
        return new TamperAssetFingerprint(
            asset.Id, asset.Path, asset.Category, Exists: true,
            Sha256: hash,
            Size: total,
            ModifiedUtc: new DateTimeOffset(dirInfo.LastWriteTimeUtc, TimeSpan.Zero));
    }
}
