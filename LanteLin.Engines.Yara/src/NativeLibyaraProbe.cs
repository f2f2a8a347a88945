using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanteLin.Engines.Yara;

/// <summary>
/// Where the native <c>libyara.dll</c> and its lock descriptor live relative to the
/// app base directory. The descriptor <see cref="LockFileName"/> records the
/// expected version, SHA256 and relative path of the library.
/// </summary>
public sealed record NativeLibyaraConfiguration
{
    public NativeLibyaraConfiguration()
    {
        // The default is fixed to the app base directory, not the working directory, so it does
        // not depend on the process launch folder.
        NativeDirectory = Path.Combine(AppContext.BaseDirectory, "native", "yara");
        LockFileName = "libyara.lock.json";
    }

    /// <summary>Directory the canonical <c>libyara.dll</c> is copied to.</summary>
    public string NativeDirectory { get; init; }

    /// <summary>Lock descriptor file name inside <see cref="NativeDirectory"/>.</summary>
    public string LockFileName { get; init; }

    /// <summary>Default configuration.</summary>
    public static NativeLibyaraConfiguration Default { get; } = new();
}

/// <summary>
/// State of the native libyara dependency as found by the probe.
/// </summary>
public enum NativeLibState
{
    /// <summary>Not probed.</summary>
    NotProbed,

    /// <summary>The canonical <c>libyara.dll</c> is present and authentic.</summary>
    Present,

    /// <summary>No canonical <c>libyara.dll</c> exists at the exact path.</summary>
    Missing,

    /// <summary>The lock JSON exists but is malformed or lacks a trusted hash.</summary>
    LockInvalid,

    /// <summary>A native DLL exists but its SHA256 does not match the trusted hash.</summary>
    ChecksumMismatch,

    /// <summary>The library could not be loaded or the yr_* API surface is not importable.</summary>
    LibraryUnusable,

    /// <summary>Not known to the reporter: the request never reached the probe, or the worker did not say.</summary>
    Unknown,
}

public sealed record NativeLibProbeResult(
    NativeLibState State,
    string?        ExpectedVersion,
    string?        ExpectedSha256,
    string?        DllPath,
    string         Message)
{
    public bool IsPresent => State == NativeLibState.Present;
}

/// <summary>
/// Policy-enforcing probe of the single canonical <c>libyara.dll</c>:
/// no runtime download, no search-order lookup, and no file deletion.
///
/// The library is offered to <see cref="NativeLibrary.Load(string)"/> only after
/// a path check and a <see cref="SHA256"/> match against the lock descriptor,
/// and always by absolute path.
/// </summary>
public static class NativeLibyaraProbe
{
    /// <summary>
    /// Probes and loads <c>libyara.dll</c>. The lock SHA256 is the authenticity gate;
    /// nothing is fetched, searched, or loaded by name alone.
    /// </summary>
    public static NativeLibProbeResult Probe(NativeLibyaraConfiguration? configuration = null)
    {
        configuration ??= NativeLibyaraConfiguration.Default;

        var lockPath = Path.Combine(configuration.NativeDirectory, configuration.LockFileName);
        // A missing, unparsable or incomplete lock file becomes null here, and the probe reports
        // LockInvalid without touching the library.
        var lockDescriptor = NativeLibyaraLock.TryLoad(lockPath);
        if (lockDescriptor is null)
        {
            return new NativeLibProbeResult(
                NativeLibState.LockInvalid,
                ExpectedVersion: null,
                ExpectedSha256: null,
                DllPath: null,
                Message: $"native lock descriptor not found or invalid: {lockPath}");
        }

        var dllPath = ResolveBinary(configuration.NativeDirectory, lockDescriptor.Path);
        if (dllPath is null)
        {
            return new NativeLibProbeResult(
                NativeLibState.Missing,
                lockDescriptor.Version,
                lockDescriptor.Sha256,
                DllPath: null,
                Message:
                $"canonical libyara.dll was not copied to the app content root " +
                $"(expected under '{configuration.NativeDirectory}')");
        }

        // Authenticity first: only after the SHA256 matches is the file
        // offered to NativeLibrary.Load.
        var gate = VerifyAuthentic(dllPath, lockDescriptor);
        // A non-null result from the gate is a failure and is returned unchanged; null means the
        // hash matched.
        if (gate is not null)
        {
            return gate;
        }

        // The load below only checks importability; it compiles and scans nothing.
        return Probe(dllPath, lockDescriptor);
    }

    private static NativeLibProbeResult Probe(string dllPath, NativeLibyaraLock lockDescriptor)
    {
        try
        {
            // The handle is always freed in the finally, so a probe leaves no library loaded; the
            // compiler loads it again itself.
            var handle = NativeLibrary.Load(dllPath);
            try
            {
                // Importability check only; no scan/findings are derived.
                NativeLibrary.GetExport(handle, "yr_initialize");
                return new NativeLibProbeResult(
                    NativeLibState.Present,
                    lockDescriptor.Version,
                    lockDescriptor.Sha256,
                    dllPath,
                    "canonical, FullPath-verified libyara.dll loaded with the yr_* initial C API surface in-process — init-surface probe, not enabled yargen functionality and not a detection");
            }
            finally
            {
                NativeLibrary.Free(handle);
            }
        }
        catch (DllNotFoundException ex)
        {
            return new NativeLibProbeResult(
                NativeLibState.LibraryUnusable,
                lockDescriptor.Version,
                lockDescriptor.Sha256,
                dllPath,
                $"native load failed: {ex.Message}");
        }
        catch (BadImageFormatException ex)
        {
            return new NativeLibProbeResult(
                NativeLibState.LibraryUnusable,
                lockDescriptor.Version,
                lockDescriptor.Sha256,
                dllPath,
                $"native library is not a loadable image: {ex.Message}");
        }
        catch (EntryPointNotFoundException ex)
        {
            return new NativeLibProbeResult(
                NativeLibState.LibraryUnusable,
                lockDescriptor.Version,
                lockDescriptor.Sha256,
                dllPath,
                $"native library is missing the yr_* initial C API surface: {ex.Message}");
        }
    }

    private static NativeLibProbeResult? VerifyAuthentic(string dllPath, NativeLibyaraLock lockDescriptor)
    {
        string actualSha;
        try
        {
            // Hex from Convert.ToHexString is already uppercase; the stored hash is trimmed and
            // uppercased too, so a lowercase lock value still matches.
            actualSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dllPath))).ToUpperInvariant();
        }
        catch (Exception ex)
        {
            // A read failure is reported as ChecksumMismatch, so a file that cannot be hashed is
            // never loaded.
            return new NativeLibProbeResult(
                NativeLibState.ChecksumMismatch,
                lockDescriptor.Version,
                lockDescriptor.Sha256,
                dllPath,
                $"could not hash canonical libyara.dll: {ex.Message}");
        }

        if (!string.Equals(actualSha, lockDescriptor.Sha256.Trim().ToUpperInvariant(), StringComparison.Ordinal))
        {
            return new NativeLibProbeResult(
                NativeLibState.ChecksumMismatch,
                lockDescriptor.Version,
                lockDescriptor.Sha256,
                dllPath,
                $"SHA256 mismatch for canonical libyara.dll (actual {actualSha}, expected {lockDescriptor.Sha256})");
        }

        return null;
    }

    // Resolve the exact output path from the lock-relative descriptor.
    // No directory walk / search: one path, validated to stay under the
    // native output directory (no traversal, no absolute escape).
    private static string? ResolveBinary(string nativeDirectory, string lockRelativePath)
    {
        // Forward slashes in the lock path are converted, so one lock file works with either
        // separator convention.
        lockRelativePath = lockRelativePath.Replace('/', Path.DirectorySeparatorChar);

        var outputRoot = Path.GetFullPath(nativeDirectory);
        var candidate = Path.IsPathFullyQualified(lockRelativePath)
            ? Path.GetFullPath(lockRelativePath)
            : Path.GetFullPath(Path.Combine(outputRoot, lockRelativePath));
        var relative = Path.GetRelativePath(Path.GetFullPath(outputRoot), candidate);
        // A relative path starting with ".." or still rooted means the candidate lies outside the
        // output root, for example on another drive.
        if (relative.StartsWith("..") || Path.IsPathRooted(relative))
        {
            return null;
        }

        // Existence is checked last, so an escaping path returns null whether or not the file
        // exists.
        return File.Exists(candidate) ? candidate : null;
    }
}
