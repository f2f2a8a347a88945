using System.Security.Cryptography.X509Certificates;
using LanteLin.Core.Startup;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.Startup;

/// <summary>
/// Safe reputation signals of an autostart target: the executable named by its command line, its
/// Authenticode signature and publisher (WinVerifyTrust, Windows only) and where it lives.
/// </summary>
public sealed class WindowsStartupReputationProvider : IStartupReputationProvider
{
    public StartupReputationSignals GetSignals(AutostartEntry entry)
    {
        var target = TargetPath(entry?.Command);
        if (target is null) return StartupReputationSignals.Unresolved;
        try
        {
            bool exists = File.Exists(target);
            var trust = exists ? WinTrust.Verify(target) : null;
            using var signer = exists ? WinTrust.Signer(target) : null;
            return new StartupReputationSignals(
                Resolved: true,
                TargetExists: exists,
                Signed: signer is not null,
                SignatureValid: trust == WinTrust.Success,
                Publisher: signer?.GetNameInfo(X509NameType.SimpleName, false),
                PathCategory: Categorize(target));
        }
        catch
        {
            return StartupReputationSignals.Unresolved;
        }
    }

    /// <summary>The executable of a command line: a quoted path, or the text up to the first ".exe".</summary>
    private static string? TargetPath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        if (text.StartsWith(@"\??\", StringComparison.Ordinal)) text = text[4..];
        string path;
        if (text.StartsWith('"'))
        {
            int close = text.IndexOf('"', 1);
            path = close > 1 ? text[1..close] : text.Trim('"');
        }
        else
        {
            int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            path = exe > 0 ? text[..(exe + 4)] : text.Split(' ')[0];
        }

        if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), path[12..]);
        return Path.IsPathRooted(path) ? path : null;
    }

    private static StartupPathCategory Categorize(string path)
    {
        static bool Under(string path, Environment.SpecialFolder folder)
        {
            var root = Environment.GetFolderPath(folder);
            return !string.IsNullOrEmpty(root) && path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        if (Under(path, Environment.SpecialFolder.Windows)) return StartupPathCategory.SystemProtected;
        if (Under(path, Environment.SpecialFolder.ProgramFiles) || Under(path, Environment.SpecialFolder.ProgramFilesX86)) return StartupPathCategory.ProgramFiles;
        if (Under(path, Environment.SpecialFolder.UserProfile) || Under(path, Environment.SpecialFolder.CommonApplicationData)
            || path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return StartupPathCategory.UserWritable;
        return StartupPathCategory.Other;
    }
}
