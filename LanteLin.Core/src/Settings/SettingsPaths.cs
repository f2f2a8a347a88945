using System.IO;

namespace LanteLin.Core.Settings;

/// <summary>Locations of the settings file for the service and for user mode.</summary>
public static class SettingsPaths
{
    /// <summary>The Windows Service's file: <c>%ProgramData%\LanteLin\settings.json</c>.</summary>
    public static string ServiceModeFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteLin", "settings.json");

    /// <summary>The per-user file: <c>%AppData%\LanteLin\settings.json</c>.</summary>
    public static string UserModeFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanteLin", "settings.json");
}
