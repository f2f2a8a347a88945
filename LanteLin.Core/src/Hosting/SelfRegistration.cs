using System.IO;
using LanteLin.Core.Settings;

namespace LanteLin.Core.Hosting;

/// <summary>
/// Maps a <see cref="HostMode"/> to the settings file it owns.
/// </summary>
public static class SettingsPathResolver
{
    /// <summary>
    /// Every mode other than WindowsService falls back to the user-mode file.
    /// </summary>
    public static string ForMode(HostMode mode) =>
        mode == HostMode.WindowsService ? SettingsPaths.ServiceModeFile : SettingsPaths.UserModeFile;
}

/// <summary>
/// Mode-owned locations of the authorization material. The Windows Service uses a folder
/// under <see cref="System.Environment.SpecialFolder.CommonApplicationData"/>; the user mode
/// uses a folder under the per-user application data folder.
/// </summary>
public static class AuthorizationPathResolver
{
    /// <summary>
    /// Both branches use the same folder name under different roots. Any mode other than
    /// WindowsService gets the per-user location.
    /// </summary>
    public static string DirectoryForMode(HostMode mode) =>
        mode == HostMode.WindowsService
            ? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "LanteLin")
            : Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "LanteLin");
}
