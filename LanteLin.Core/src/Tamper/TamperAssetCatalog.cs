namespace LanteLin.Core.Tamper;

/// <summary>
/// Builds the canonical §2.25 (c) self-tamper asset catalog: our two executables, the shared cross-process core
/// libraries, and the REQ-SEC-TAMPER-001 data classes (settings, quarantine metadata, startup baseline,
/// vulnerability data). The file NAMES of the shared core libraries are fixed constants, so a stray downgraded
/// copy dropped in the install folder is detectable. Pure mapping — no I/O.
/// </summary>
public static class TamperAssetCatalog
{
    /// <summary>The shared cross-process core libraries delivered per release (H-4 four-assembly set). <c>Core.dll</c> is the security enforcement core — the shared
    /// class/file list the REQ-SEC-SELFDEFENSE-001 hardener protects and <see cref="ITamperProtectionService"/>
    /// baselines (a downgraded core copy would weaken the back end). Single source of truth: the hardener's
    /// hardened-file list re-exports this (<c>TamperHardening.CoreLibraries</c>), so the two can never drift.</summary>
    public static readonly IReadOnlyList<string> CoreLibraryFileNames =
    [
        "LanteLin.Core.dll",
        "LanteLin.Contracts.dll",
        "LanteLin.Ipc.Client.dll",
        "LanteLin.Service.Ipc.dll",
    ];

    /// <param name="baseDirectory">The installed binaries folder (the exes and core libs live here).</param>
    /// <param name="serviceExeFileName">The service host exe file name (e.g. <c>LanteLin.Service.exe</c>).</param>
    /// <param name="appExeFileName">The desktop host exe file name (e.g. <c>LanteLin.TrayAgent.exe</c>).</param>
    /// <param name="settingsPath">Full path of the settings file (advanced thresholds in scope, REQ-SEC-TAMPER-001).</param>
    /// <param name="quarantineMetadataPath">Full path of the quarantine metadata store.</param>
    /// <param name="startupBaselinePath">Full path of the startup-persistence baseline file.</param>
    /// <param name="vulnerabilityDataPath">Full path of the vulnerability data (NVD CVE) cache file.</param>
    public static IReadOnlyList<TamperAsset> Build(
        string baseDirectory,
        string serviceExeFileName,
        string appExeFileName,
        string settingsPath,
        string quarantineMetadataPath,
        string startupBaselinePath,
        string vulnerabilityDataPath)
    {
        // Only baseDirectory is validated. The file names and data paths go in as given and are
        // not checked here.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        // Path.Combine returns fileName unchanged if it is rooted, so an absolute exe name escapes
        // baseDirectory.
        string InBase(string fileName) => Path.Combine(baseDirectory, fileName);

        var assets = new List<TamperAsset>
        {
            new("exe.service", InBase(serviceExeFileName), TamperAssetCategory.Executable),
            new("exe.app", InBase(appExeFileName), TamperAssetCategory.Executable),
        };
        // Library asset ids are "lib." plus the file name, for example "lib.LanteLin.Core.dll". If
        // the list is renamed, the ids a stored baseline is matched against change with it.
        foreach (var lib in CoreLibraryFileNames)
            assets.Add(new TamperAsset("lib." + lib, InBase(lib), TamperAssetCategory.Library));
        // The data assets use their full paths as given, not paths under baseDirectory.
        assets.Add(new TamperAsset("settings", settingsPath, TamperAssetCategory.Settings));
        assets.Add(new TamperAsset("quarantine.metadata", quarantineMetadataPath, TamperAssetCategory.QuarantineMetadata));
        assets.Add(new TamperAsset("startup.baseline", startupBaselinePath, TamperAssetCategory.StartupBaseline));
        assets.Add(new TamperAsset("vuln.data", vulnerabilityDataPath, TamperAssetCategory.VulnerabilityData));
        return assets;
    }
}

/// <summary>
/// A fixed, deterministic <see cref="ITamperAssetProvider"/> returning an injected asset set. The Service wires
/// the catalog (<see cref="TamperAssetCatalog.Build"/> over its real resolved paths); tests inject a synthetic
/// set over a temp tree (pbt-113/114/154).
/// </summary>
public sealed class StaticTamperAssetProvider : ITamperAssetProvider
{
    private readonly IReadOnlyList<TamperAsset> _assets;

    public StaticTamperAssetProvider(IReadOnlyList<TamperAsset> assets)
    {
        // The list is kept by reference, and every call returns that same instance.
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));
    }

    public Task<IReadOnlyList<TamperAsset>> GetAssetsAsync(CancellationToken cancellationToken) => Task.FromResult(_assets);
}

/// <summary>The REQ-SEC-TAMPER-002 baseline-coverage policy for deliberate-change tolerance.</summary>
public static class TamperAssetPolicy
{
    /// <summary>
    /// Whether a category's CONTENT is baselined (so a content change is a tolerated signed-update swap rather
    /// than tamper). The executables (signed vN→vN+1 by <c>UpdateSigningVerifier</c>, <c>UpdateEngine.cs:179-201</c>)
    /// and the core libraries (replaced in place by signed updates) are baselined; everything else (settings,
    /// quarantine metadata, startup baseline, vulnerability data) is presence-only (REQ-SEC-TAMPER-002).
    /// </summary>
    public static bool IsContentBaselined(TamperAssetCategory category)
        => category is TamperAssetCategory.Executable or TamperAssetCategory.Library;
}
