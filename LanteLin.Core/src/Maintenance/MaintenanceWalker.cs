/*
 * Collects file paths under one root by an iterative depth-first walk over an explicit stack,
 * stopping once a file cap is reached. TempCleaner uses the same list both to measure and to
 * delete.
 */
using System.IO;

namespace LanteLin.Core.Maintenance;

internal static class MaintenanceWalker
{
    public static IReadOnlyList<string> Enumerate(string root, int maxFiles, out bool truncated)
    {
        truncated = false;
        var list = new List<string>();
        // A blank or missing root yields an empty list, with truncated left false.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return list;

        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerable<string> subs = Array.Empty<string>();
            try
            {
                var info = new DirectoryInfo(dir);
                // Reparse-point directories, the root included, are neither listed nor descended
                // into.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    if (!RegularFile.Is(f)) continue;
                    list.Add(f);
                    // Reaching the cap reports truncated even if no files remain: with maxFiles 3
                    // and exactly three files, truncated is true.
                    if (list.Count >= maxFiles)
                    {
                        truncated = true;
                        return list;
                    }
                }

                subs = Directory.EnumerateDirectories(dir);
            }
            catch
            {
                // An unreadable directory is passed over along with its subdirectories.
                continue;
            }

            foreach (var s in subs) stack.Push(s);
        }

        return list;
    }
}
