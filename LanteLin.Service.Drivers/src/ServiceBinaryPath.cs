using System.Runtime.Versioning;
using Microsoft.Win32;
using LanteLin.Core.Settings;

namespace LanteLin.Service.Drivers;

public static class ServiceBinaryPath
{
    /// <summary>
    /// Normaliza el valor ImagePath del Service Control Manager a una ruta
    /// absoluta del binario del driver (sin prefijo NT `\??\` ni token SystemRoot).
    ///
    /// Formas cubiertas (con o sin comillas):
    ///   C:\Windows\system32\drivers\driver.sys
    ///   \??\C:\Windows\system32\drivers\driver.sys
    ///   \SystemRoot\system32\drivers\driver.sys
    ///   %SystemRoot%\system32\drivers\driver.sys
    ///   "C:\Windows\system32\drivers\driver.sys" --it ...
    ///
    /// Validaciones (fail-closed):
    ///   - valor vacio o nombre de fichero esperado vacio  -> BinaryNotFound
    ///   - extraccion del binario esperado falla           -> BinaryNotFound
    ///   - la ruta no se puede canonicalizar               -> BinaryNotFound
    ///
    /// No se comprueba la existencia del binario en el filesystem.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static (string? Path, DriverReasonCode Reason) Resolve(
        string? raw,
        string expectedFileName)
    {
        // Whitespace-only input or an empty expected name fails here, before any trimming or
        // prefix handling runs.
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(expectedFileName))
            return (null, DriverReasonCode.BinaryNotFound);

        string trimmed = raw.Trim();

        // 1) Skip leading quote and stop at the closing quote.
        //    Example: "C:\Windows\system32\drivers\LanteLinPreExec.sys" --into
        if (trimmed.StartsWith('"'))
        {
            // The search begins after the opening quote, so a value such as "" gives index 1 and
            // is rejected as an empty path.
            int closingQuote = trimmed.IndexOf('"', 1);
            if (closingQuote <= 1)
                return (null, DriverReasonCode.BinaryNotFound);
            trimmed = trimmed.Substring(1, closingQuote - 1).Trim();
        }

        // 2) Embedded NULs are rejected early.
        if (trimmed.Contains('\0'))
            return (null, DriverReasonCode.BinaryNotFound);

        // 3) Cut the path right after the first occurrence of the expected
        //    file name that forms a whole path segment, dropping any trailing arguments.
        int idx = trimmed.IndexOf(expectedFileName, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0 && !IsWholeFileName(trimmed, idx, expectedFileName.Length))
            idx = trimmed.IndexOf(expectedFileName, idx + 1, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return (null, DriverReasonCode.BinaryNotFound);
        // The cut happens at the first match that starts a path segment and is followed by the
        // end or whitespace, so with expected name "a.sys", the value C:\x\a.sys.bak\a.sys is
        // kept whole, and any argument text after the name is dropped.
        trimmed = trimmed.Substring(0, idx + expectedFileName.Length).Trim();

        // 4) Strip NT-device and SystemRoot prefixes.
        //    - `\??\C:\Windows\..` is the NT absolute form (NtCreateFile API).
        //    - `\SystemRoot\..` is a path fragment evaluated at driver-load time.
        //    - `%SystemRoot%\..` is a literal token that has to be expanded
        //      against the running environment before disk lookup.
        if (trimmed.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring(4);
        else if (trimmed.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            trimmed = Path.Combine(WindowsDirectory, trimmed.Substring(@"\SystemRoot\".Length));
        else if (trimmed.StartsWith(@"%SystemRoot%\", StringComparison.OrdinalIgnoreCase))
            trimmed = Path.Combine(WindowsDirectory, trimmed.Substring(@"%SystemRoot%\".Length));

        // -- expand residual environment tokens (%USERPROFILE%, etc.) ------
        try
        {
            trimmed = Environment.ExpandEnvironmentVariables(trimmed);
        }
        catch
        {
            return (null, DriverReasonCode.BinaryNotFound);
        }

        // -- make sure the result is rooted; if not, only System32/SysWOW64
        //    relative forms are accepted and placed under the Windows directory.
        if (!Path.IsPathRooted(trimmed))
        {
            // Only relative paths that start with System32 or SysWOW64 are accepted. Any other
            // relative form fails instead of being resolved against the working directory.
            if (trimmed.StartsWith(@"System32", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(@"SysWOW64", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = Path.Combine(WindowsDirectory, trimmed);
            }
            else
            {
                return (null, DriverReasonCode.BinaryNotFound);
            }
        }

        // -- canonicalize -------------------------------------------------
        try
        {
            // GetFullPath collapses .. segments, so the name check below runs on the final target
            // rather than on the raw text.
            string canonical = Path.GetFullPath(trimmed);

            // The driver binary MUST be named exactly the expected file
            // we pinned for the service (the extraction above already
            // pinned the suffix to expectedFileName, so this is a
            // belt-and-suspenders confirmation that the canonical
            // target matches the expected basename).
            string actualFileName = Path.GetFileName(canonical);
            // After canonicalization a value such as C:\d\a.sys\..\x.sys resolves to a different
            // file name, and this check rejects it.
            if (!string.Equals(actualFileName, expectedFileName, StringComparison.OrdinalIgnoreCase))
                return (null, DriverReasonCode.BinaryNotFound);

            return (canonical, DriverReasonCode.Ok);
        }
        catch
        {
            return (null, DriverReasonCode.BinaryNotFound);
        }
    }

    /// <summary>
    /// This is read on every access, so the result follows the current Windows directory and is not
    /// cached.
    /// </summary>
    private static string WindowsDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private static bool IsWholeFileName(string s, int idx, int length)
    {
        int end = idx + length;
        bool startOk = idx == 0 || s[idx - 1] == '\\' || s[idx - 1] == '/';
        bool endOk = end == s.Length || char.IsWhiteSpace(s[end]);
        return startOk && endOk;
    }
}

/// <summary>
/// Lee la intencion de activacion persistida en la configuracion
/// (AppSettings.KernelDriver.ActivationRequested).
/// </summary>
public sealed class SettingsKernelActivationIntent : IKernelActivationIntent
{
    private readonly Func<AppSettings> _readSettings;

    public SettingsKernelActivationIntent(Func<AppSettings> readSettings)
    {
        _readSettings = readSettings;
    }

    public bool IsActivationRequested()
    {
        try
        {
            // A missing KernelDriver section or a throwing delegate both end up in the catch, so
            // activation defaults to off.
            return _readSettings().KernelDriver.ActivationRequested;
        }
        catch
        {
            // Si la configuracion no se puede leer, no se considera
            // intencion de activar.
            return false;
        }
    }
}
