/*
 * Decides whether a path may be moved into quarantine, returning false with a short reason for the
 * first check that fails. The checks run in order: not blank, fully qualified, able to be
 * normalized, not an existing directory, and not at or under a system or program folder. A path
 * that does not exist can still pass, so callers check existence separately.
 */
namespace LanteLin.Core.Quarantine;

public static class QuarantineSourcePolicy
{
    public static bool IsSafeToQuarantine(string? path, out string? reason)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "empty path";
            return false;
        }

        if (!Path.IsPathFullyQualified(path))
        {
            reason = "path is not absolute";
            return false;
        }

        string fullPath;
        try
        {
            // Normalizing resolves dot segments, so a path that climbs back into a protected
            // folder through .. is still caught by the root check.
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            reason = "invalid path: " + ex.Message;
            return false;
        }

        if (Directory.Exists(fullPath))
        {
            reason = "target is a directory";
            return false;
        }

        foreach (var root in ProtectedRoots())
        {
            if (IsUnder(fullPath, root))
            {
                reason = $"protected OS location ('{root}')";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The roots are read again on every call. A folder with no value on this system comes back as
    /// an empty string, and IsUnder skips it.
    /// </summary>
    private static IEnumerable<string> ProtectedRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.System);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    }

    private static bool IsUnder(string fullPath, string? root)
    {
        if (string.IsNullOrEmpty(root)) return false;
        var rootFull = Path.GetFullPath(root);
        if (string.Equals(fullPath, rootFull, StringComparison.OrdinalIgnoreCase)) return true;
        // The added separator keeps sibling folders apart: with root C:\Windows,
        // C:\WindowsOld\a.exe does not match, while C:\Windows\a.exe does.
        var rootWithSep = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }
}
