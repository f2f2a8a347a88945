/*
 * Locates the clamd binaries and the signature database on Windows and packs the result into a
 * ClamdProvisioning. Candidate folders are gathered in priority order: the environment override, a
 * ClamAV folder beside the parent of baseDir, a clamav folder inside baseDir, then the system
 * install folder. The first candidate holding clamd.exe supplies clamd, an optional freshclam and
 * an optional db-baseline folder. The database folder comes from the environment or from
 * programDataRoot and is checked for signature files separately.
 */
using System.Runtime.Versioning;
namespace LanteLin.Engines.ClamAv;

[SupportedOSPlatform("windows")]
public static class ClamdPathResolver
{
    public const string EnvDir = "LANTELIN_CLAMD_DIR";
    public const string EnvDb  = "LANTELIN_CLAMD_DB";

    public static ClamdProvisioning Resolve(string baseDir, string programDataRoot, Func<string, string?> env, string host, int port, string? systemInstallDir = null)
    {
        var candidates = new List<string>();
        var envDir = env(EnvDir);
        if (!string.IsNullOrWhiteSpace(envDir)) candidates.Add(envDir);
        if (!string.IsNullOrWhiteSpace(baseDir))
        {
            // Trailing separators are trimmed so that GetDirectoryName returns the parent of
            // baseDir rather than baseDir itself; for example, C:\App\bin\ gives C:\App.
            var stagedUpdate = System.IO.Path.GetDirectoryName(baseDir.TrimEnd('\\', '/'));
            if (!string.IsNullOrWhiteSpace(stagedUpdate))
                candidates.Add(System.IO.Path.Combine(stagedUpdate, "ClamAV"));
        }
        if (!string.IsNullOrWhiteSpace(baseDir)) candidates.Add(System.IO.Path.Combine(baseDir, "clamav"));
        var installRoot = systemInstallDir;
        // With no explicit install folder, this falls back to ProgramFiles\ClamAV, and an empty
        // shell path adds no candidate.
        if (string.IsNullOrWhiteSpace(installRoot)) {
            var shellRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            installRoot = string.IsNullOrWhiteSpace(shellRoot) ? null : System.IO.Path.Combine(shellRoot, "ClamAV");
        }
        if (!string.IsNullOrWhiteSpace(installRoot)) candidates.Add(installRoot);

        var exeDir = candidates.FirstOrDefault(d => SafeFileExists(System.IO.Path.Combine(d, "clamd.exe")));
        var clamdExe = exeDir is null ? null : System.IO.Path.Combine(exeDir, "clamd.exe");
        string? freshclam = exeDir is not null && SafeFileExists(System.IO.Path.Combine(exeDir, "freshclam.exe")) ? System.IO.Path.Combine(exeDir, "freshclam.exe") : null;
        string? baseline = null;
        if (exeDir is not null)
        {
            var baselineDir = System.IO.Path.Combine(exeDir, "db-baseline");
            if (DirectoryHasDatabase(baselineDir)) baseline = baselineDir;
        }

        var dbDir = env(EnvDb);
        if (string.IsNullOrWhiteSpace(dbDir)) dbDir = System.IO.Path.Combine(programDataRoot, "clamav", "db");
        var workDir = System.IO.Path.Combine(programDataRoot, "clamav");
        return new ClamdProvisioning(exeDir is not null, clamdExe, freshclam, DirectoryHasDatabase(dbDir), dbDir, workDir, host, port, baseline);
    }

    /// <summary>
    /// Returns true only when the folder exists and directly holds a .cvd or .cld file, matched
    /// case-insensitively; subfolders are not searched, and any exception yields false.
    /// </summary>
    public static bool DirectoryHasDatabase(string dir)
    {
        try
        {
            if (!System.IO.Directory.Exists(dir)) return false;
            foreach (var f in System.IO.Directory.EnumerateFiles(dir))
            {
                var ext = System.IO.Path.GetExtension(f);
                if (ext.Equals(".cvd", StringComparison.OrdinalIgnoreCase) || ext.Equals(".cld", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    private static bool SafeFileExists(string path) { try { return System.IO.File.Exists(path); } catch { return false; } }
}
