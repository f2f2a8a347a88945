namespace LanteLin.Engines.Yara;

using System.Security.Cryptography;

/// <summary>
/// Loads and verifies the private <c>libyara.dll</c> plugin used for in-process realtime
/// malware scanning.
///
/// <b>Strictly private</b>: only <c>LanteLin.Engines.Yara</c> may reference this class.
/// This is probe/verify only — the native library is NOT loaded here —
/// so this is purely defensive: no native code, no dlopen, no marshalling.
/// </summary>
public static class NativeLibyaraProbe
{
    /// <summary>Probes availability + integrity of the private <c>libyara.dll</c>.</summary>
    public static NativeLibProbeResult Probe(NativeLibyaraConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The lock file names the DLL relative to the native directory and records its expected
        // version and SHA-256; without it nothing else can be checked, so every later result
        // carries the lock's values.
        var lockPath = Path.Combine(configuration.NativeDirectory, configuration.LockFileName);
        var lockInfo = NativeLibyaraLock.TryLoad(lockPath);
        if (lockInfo is null)
        {
            return new NativeLibProbeResult(
                NativeLibState.Missing,
                ExpectedVersion: null, ExpectedSha256: null, DllPath: null,
                Message: "lockfile not found or invalid: " + lockPath);
        }

        var dllPath = Path.Combine(configuration.NativeDirectory, lockInfo.Path);
        if (!File.Exists(dllPath))
        {
            return new NativeLibProbeResult(
                NativeLibState.Missing,
                lockInfo.Version, lockInfo.Sha256, dllPath,
                "libyara.dll not found: " + dllPath);
        }

        string actual;
        try
        {
            // The whole file is read into memory to hash it; any I/O failure is reported as
            // Missing rather than thrown, so callers only ever see a result.
            actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dllPath)));
        }
        catch (Exception ex)
        {
            return new NativeLibProbeResult(
                NativeLibState.Missing,
                lockInfo.Version, lockInfo.Sha256, dllPath,
                "failed to hash libyara.dll: " + ex.Message);
        }

        // Convert.ToHexString yields upper-case hex, so the comparison ignores case to accept a
        // lock that records lower-case hex.
        if (!string.Equals(actual, lockInfo.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new NativeLibProbeResult(
                NativeLibState.ChecksumMismatch,
                lockInfo.Version, lockInfo.Sha256, dllPath,
                $"SHA-256 mismatch (expected {lockInfo.Sha256}, got {actual})");
        }

        // Present means only that the bytes match the lock; nothing in this method loads or runs
        // the library.
        return new NativeLibProbeResult(
            NativeLibState.Present,
            lockInfo.Version, lockInfo.Sha256, dllPath,
            "libyara present; hash verified (not loaded in M6f.1)");
    }
}
