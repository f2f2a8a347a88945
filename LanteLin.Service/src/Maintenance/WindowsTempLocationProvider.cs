using LanteLin.Core.Maintenance;

namespace LanteLin.Service.Maintenance;

/// <summary>
/// The temporary folders the cleaner may empty: the process's temp folder (%TEMP%, or TMPDIR
/// elsewhere) and, on Windows, %WINDIR%\Temp. Only folders that exist are listed.
/// </summary>
public sealed class WindowsTempLocationProvider : ITempLocationProvider
{
    public IEnumerable<string> TempRoots()
    {
        var roots = new List<string> { Path.GetTempPath() };
        if (OperatingSystem.IsWindows())
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows)) roots.Add(Path.Combine(windows, "Temp"));
        }

        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
