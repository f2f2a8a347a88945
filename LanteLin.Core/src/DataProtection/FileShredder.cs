using System.Security.Cryptography;
using LanteLin.Contracts;

namespace LanteLin.Core.DataProtection;

// File shredder: overwrites a file with random data and deletes it.
// BEST-EFFORT only — overwriting on an SSD / journaling or copy-on-write
// filesystem / with snapshots does NOT guarantee recovery resistance.
// It is not a forensic wipe guarantee.

/// <summary>Outcome of a shred attempt.</summary>
public sealed record ShredResult(ShredOutcome Outcome, string Path, string Detail);

public static class ShredGuard
{
    // Refuses anything that could be a drive/system root — shredding these
    // bricks the machine.
    public static bool IsRefused(string fullPath, out string reason)
    {
        reason = string.Empty;
        string full;
        // Trailing separators are trimmed so a path like a drive root with its slash compares
        // equal to the same root without one.
        try { full = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar); }
        catch { reason = "Unparseable path."; return true; }

        // An existing directory is refused here, so only files reach the overwrite step.
        if (Directory.Exists(full)) { reason = "Refusing to shred a directory (files only in V1)."; return true; }

        // A bare drive root or the user profile root is refused; an ordinary
        // nested file/folder under it isn't.
        var profile = Safe(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (!string.IsNullOrEmpty(profile) && Eq(full, profile.TrimEnd(Path.DirectorySeparatorChar)))
        { reason = "Refusing to shred the user-profile root."; return true; }
        // On a bare root such as "C:\" the trim leaves "C:", which then matches the trimmed full
        // path.
        var root = Safe(() => Path.GetPathRoot(full))?.TrimEnd(Path.DirectorySeparatorChar);
        if (!string.IsNullOrEmpty(root) && Eq(full, root))
        { reason = "Refusing to shred a drive root."; return true; }

        // Empty entries are skipped because an unresolved special folder yields an empty string,
        // and matching on it would refuse or accept the wrong paths.
        foreach (var n in ProtectedRoots())
        {
            if (!string.IsNullOrEmpty(n) && IsUnderOrEqual(full, n))
            { reason = "Refusing to shred a protected/system path."; return true; }
        }
        return false;
    }

    private static IEnumerable<string?> ProtectedRoots()
    {
        yield return Get(Environment.SpecialFolder.Windows);
        yield return Get(Environment.SpecialFolder.System);
        yield return Get(Environment.SpecialFolder.SystemX86);
        yield return Get(Environment.SpecialFolder.ProgramFiles);
        yield return Get(Environment.SpecialFolder.ProgramFilesX86);
        var cad = Get(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(cad)) yield return System.IO.Path.Combine(cad, "LanteLin");
        // The running application's own folder is protected, so the shredder cannot delete its own
        // binaries.
        yield return Safe(() => AppContext.BaseDirectory) ?? string.Empty;
    }

    private static string Get(Environment.SpecialFolder f) => Safe(() => Environment.GetFolderPath(f)) ?? string.Empty;
    private static string? Safe(Func<string?> f) { try { return f(); } catch { return null; } }
    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool IsUnderOrEqual(string path, string root)
    {
        try
        {
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (Eq(path, r)) return true;
            // The separator is appended before the prefix test so that a sibling such as "Program
            // Files2" is not treated as under "Program Files".
            return path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}

public sealed class FileShredder
{
    private const int BufferSize = 1024 * 1024; // 1 MiB

    /// <summary>
    /// Overwrites the file in place <paramref name="passes"/> times with
    /// cryptographic random data, then deletes it. Best-effort (see file note).
    /// Never throws — returns <see cref="ShredOutcome.Failed"/> on I/O error.
    /// </summary>
    public ShredResult Shred(string path, int passes)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return new ShredResult(ShredOutcome.Refused, path ?? string.Empty, "No path supplied.");

            var full = Path.GetFullPath(path);
            if (ShredGuard.IsRefused(full, out var reason))
                return new ShredResult(ShredOutcome.Refused, full, reason);
            if (!File.Exists(full))
                return new ShredResult(ShredOutcome.NotFound, full, "File not found.");

            // Passes are clamped to 1..7, so 0 or a negative value still gives one pass and 20
            // gives seven.
            var count = Math.Clamp(passes, 1, 7);
            // The guard runs on the full path before anything is opened or written.
            OverwriteThenDelete(full, count);
            return new ShredResult(ShredOutcome.Shredded, full,
                $"Best-effort secure overwrite ({count} pass(es)) and delete.");
        }
        catch (Exception ex)
        {
            return new ShredResult(ShredOutcome.Failed, path ?? string.Empty, ex.Message);
        }
    }

    private static void OverwriteThenDelete(string path, int passes)
    {
        var length = new FileInfo(path).Length;
        // The read-only flag is cleared first because opening with write access would throw on a
        // read-only file.
        var attrs = File.GetAttributes(path);
        if (attrs.HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);

        // An empty file has nothing to overwrite and is only deleted.
        if (length > 0)
        {
            using var x = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
            // The buffer is the file length when that is under 1 MiB, for example 300 bytes for a
            // 300-byte file, and 1 MiB otherwise.
            var buffer = new byte[(int)Math.Min(BufferSize, length)];
            for (var p = 0; p < passes; p++)
            {
                // Each pass rewinds to offset 0 and writes exactly the original length, so the
                // file never grows.
                x.Position = 0;
                var remaining = length;
                while (remaining > 0)
                {
                    // Fresh random bytes are drawn for every chunk, so no block repeats within or
                    // across passes.
                    RandomNumberGenerator.Fill(buffer);
                    var chunk = (int)Math.Min(buffer.Length, remaining);
                    x.Write(buffer, 0, chunk);
                    remaining -= chunk;
                }
                // Each pass is flushed through to disk so the next pass does not only replace data
                // still in cache.
                x.Flush(flushToDisk: true);
            }
            // Truncate then remove.
            x.SetLength(0);
            x.Flush(flushToDisk: true);
        }
        File.Delete(path);
    }
}
