using System.Diagnostics;
using System.Globalization;
using LanteLin.Contracts;

namespace LanteLin.Service.RootkitDetection;

/// <summary>
/// Active confirmation for the hidden-process rule: the subject names a PID ("pid:1234", or
/// "\Device\...\name.exe:pid:1234") and that process is still alive, running the named image when
/// one is given.
/// </summary>
public static class ProcessLiveness
{
    public static bool IsAlive(EvidenceItem item)
    {
        var subject = item?.Subject;
        if (string.IsNullOrEmpty(subject)) return false;
        int at = subject.LastIndexOf("pid:", StringComparison.OrdinalIgnoreCase);
        if (at < 0 || !int.TryParse(subject.AsSpan(at + 4), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)) return false;
        var image = at > 0 ? Path.GetFileNameWithoutExtension(subject[..(at - 1)].Replace('\\', '/').Split('/')[^1]) : null;
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return false;
            return string.IsNullOrEmpty(image) || string.Equals(process.ProcessName, image, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
