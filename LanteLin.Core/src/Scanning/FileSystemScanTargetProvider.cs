using System.Runtime.CompilerServices;
using LanteLin.Contracts;
using LanteLin.Core.Exclusions;
using LanteLin.Core.Quarantine;

namespace LanteLin.Core.Scanning;

public sealed class FileSystemScanTargetProvider : IScanTargetProvider
{
    private readonly FileSystemScanOptions _options;
    private readonly string _quarantineProductionRoot;
    private readonly string _quarantineDevRoot;
    private readonly IExclusionService? _exclusions;

    public ScanEnumerationStats LastStats { get; private set; } = ScanEnumerationStats.Empty;

    public FileSystemScanTargetProvider(FileSystemScanOptions? options = null, IExclusionService? exclusions = null)
    {
        _options = options ?? FileSystemScanOptions.Default;
        _quarantineProductionRoot = Path.GetFullPath(QuarantinePaths.ProductionRoot);
        _quarantineDevRoot = Path.GetFullPath(QuarantinePaths.DevFallbackRoot);
        _exclusions = exclusions;
    }

    // ---- IScanTargetProvider (materialised list) ------------------------

    public async Task<IReadOnlyList<string>> GetTargetsAsync(ScanRequest request, CancellationToken cancellationToken)
    {
        var files = new List<string>();
        await foreach (var file in StreamTargetsAsync(request, cancellationToken).ConfigureAwait(false))
            files.Add(file);
        return files;
    }

    // ---- Streaming surface ----------------------------------------------

    public async IAsyncEnumerable<string> StreamTargetsAsync(
        ScanRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var counters = new Counters();

        try
        {
            var count = 0L;
            foreach (var file in WalkTargets(request, counters, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                yield return file;

                count++;
                if (count >= _options.MaxFiles)
                    yield break;

                // Every 1024 yields: explicit yield point so the scheduler
                // can interleave long walks.
                if ((count & 1023) == 0)
                    await Task.Yield();
            }
        }
        finally
        {
            LastStats = counters.ToStats();
        }
    }

    // ---- Walk --------------------------------------------------------------

    private IEnumerable<string> WalkTargets(ScanRequest request, Counters counters, CancellationToken ct)
    {
        if (request.Type == ScanType.Custom)
        {
            foreach (var file in WalkCustom(request.Path, counters, ct))
                yield return file;
            yield break;
        }

        var directories = request.Type switch
        {
            ScanType.Quick => _options.QuickScanRoots,
            ScanType.Full => FixedDriveRoots(),
            ScanType.Removable => RemovableDriveRoots(),
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Type, "Unknown scan type.")
        };

        foreach (var root in directories)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;
            foreach (var file in WalkRoot(Path.GetFullPath(root), counters, ct))
                yield return file;
        }
    }

    private IEnumerable<string> WalkCustom(string path, Counters counters, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A custom path scan requires a non-empty path.", nameof(path));

        var full = Path.GetFullPath(path);

        if (Directory.Exists(full))
        {
            foreach (var file in WalkRoot(full, counters, ct))
                yield return file;
            yield break;
        }

        if (!File.Exists(full))
            throw new FileNotFoundException("Custom scan path not found.", full);

        if (IsReparsePoint(full))
        {
            counters.ReparsePointsSkipped++;
            yield break;
        }
        if (IsExcludedFile(full))
            yield break;
        if (ExceedsSizeLimit(full))
        {
            counters.FilesSkippedTooLarge++;
            yield break;
        }

        counters.FilesEnumerated++;
        yield return full;
    }

    private IEnumerable<string> WalkRoot(string root, Counters counters, CancellationToken ct)
    {
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((root, 0));

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();

            var (dir, depth) = stack.Pop();

            if (IsUnderQuarantine(dir))
            {
                counters.DirectoriesSkipped++;
                continue;
            }
            if (_exclusions?.IsExcludedPath(dir) == true)
            {
                counters.DirectoriesSkipped++;
                continue;
            }
            if (IsReparsePoint(dir))
            {
                counters.ReparsePointsSkipped++;
                continue;
            }

            counters.DirectoriesVisited++;

            using (var fileEnum = SafeEnumerateFiles(dir, counters))
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    string file;
                    try
                    {
                        if (fileEnum.MoveNext() is false)
                            break;
                        file = fileEnum.Current;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        counters.AccessDeniedCount++;
                        break;
                    }
                    catch (IOException)
                    {
                        counters.DirectoriesSkipped++;
                        break;
                    }

                    if (IsExcludedFile(file))
                        continue;
                    if (IsReparsePoint(file))
                    {
                        counters.ReparsePointsSkipped++;
                        continue;
                    }
                    if (ExceedsSizeLimit(file))
                    {
                        counters.FilesSkippedTooLarge++;
                        continue;
                    }

                    counters.FilesEnumerated++;
                    yield return file;
                }
            }

            if (depth >= _options.MaxDepth)
                continue;

            List<string>? buffer = null;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    (buffer ??= new List<string>()).Add(sub);
            }
            catch (UnauthorizedAccessException)
            {
                counters.AccessDeniedCount++;
            }
            catch (IOException)
            {
                counters.DirectoriesSkipped++;
            }

            if (buffer is not null)
                foreach (var sub in buffer)
                    stack.Push((sub, depth + 1));
        }
    }

    private static IEnumerator<string> SafeEnumerateFiles(string dir, Counters counters)
    {
        try
        {
            return Directory.EnumerateFiles(dir).GetEnumerator();
        }
        catch (UnauthorizedAccessException)
        {
            counters.AccessDeniedCount++;
        }
        catch (IOException)
        {
            counters.DirectoriesSkipped++;
        }
        return Enumerable.Empty<string>().GetEnumerator();
    }

    private static IReadOnlyList<string> FixedDriveRoots() => DriveRoots(DriveType.Fixed);
    private static IReadOnlyList<string> RemovableDriveRoots() => DriveRoots(DriveType.Removable);

    private static IReadOnlyList<string> DriveRoots(DriveType type)
    {
        var roots = new List<string>();
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch
        {
            return roots;
        }
        foreach (var drive in drives)
        {
            try
            {
                if (drive.DriveType == type && drive.IsReady)
                    roots.Add(drive.RootDirectory.FullName);
            }
            catch
            {
            }
        }
        return roots;
    }

    // ---- Filters -----------------------------------------------------------

    private bool ExceedsSizeLimit(string file)
    {
        if (!_options.SkipLargeFiles)
            return false;
        try { return new FileInfo(file).Length > _options.MaxFileSizeBytes; }
        catch { return false; }
    }

    private bool IsExcludedFile(string file)
    {
        var name = Path.GetFileName(file);
        if (name.Contains(".vgrestore-", StringComparison.OrdinalIgnoreCase))
            return true;
        if (_exclusions?.IsExcludedPath(file) == true)
            return true;
        return IsUnderQuarantine(file);
    }

    private bool IsUnderQuarantine(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return false; }
        return IsUnder(full, _quarantineProductionRoot) || IsUnder(full, _quarantineDevRoot);
    }

    private static bool IsUnder(string fullPath, string root)
    {
        if (string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            return true;
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    // ---- Counters ----------------------------------------------------------

    private sealed class Counters
    {
        public long FilesEnumerated;
        public long DirectoriesVisited;
        public long DirectoriesSkipped;
        public long AccessDeniedCount;
        public long ReparsePointsSkipped;
        public long FilesSkippedTooLarge;
        public ScanEnumerationStats ToStats() => new(
            FilesEnumerated, DirectoriesVisited, DirectoriesSkipped,
            AccessDeniedCount, ReparsePointsSkipped, FilesSkippedTooLarge);
    }
}
