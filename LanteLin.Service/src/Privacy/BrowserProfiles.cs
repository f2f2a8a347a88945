namespace LanteLin.Service.Privacy;

/// <summary>
/// Where each browser keeps its default profile under a user's home folder: Chrome and Edge
/// (Chromium "Default" profile) and Firefox (the profile profiles.ini marks default, else the
/// first with a prefs.js).
/// </summary>
internal static class BrowserProfiles
{
    public static readonly string[] Chromium = { "Chrome", "Edge" };
    public const string Firefox = "Firefox";

    public static string Home(string? root) => root ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string ChromiumProfile(string home, string browser) => OperatingSystem.IsWindows()
        ? Path.Combine(home, "AppData", "Local", browser == "Edge" ? @"Microsoft\Edge" : @"Google\Chrome", "User Data", "Default")
        : Path.Combine(home, ".config", browser == "Edge" ? "microsoft-edge" : "google-chrome", "Default");

    public static string? FirefoxProfile(string home)
    {
        var root = OperatingSystem.IsWindows()
            ? Path.Combine(home, "AppData", "Roaming", "Mozilla", "Firefox")
            : Path.Combine(home, ".mozilla", "firefox");
        if (!Directory.Exists(root)) return null;
        string? relative = null;
        var ini = Path.Combine(root, "profiles.ini");
        if (File.Exists(ini))
        {
            string? path = null;
            foreach (var line in File.ReadLines(ini).Select(l => l.Trim()))
            {
                if (line.StartsWith('[')) path = null;
                else if (line.StartsWith("Path=", StringComparison.Ordinal)) path = line[5..];
                else if (line == "Default=1" && path is not null) relative = path;
                if (line == "Default=1" && path is not null) break;
            }
        }

        var profile = relative is null ? null : Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        if (profile is not null && Directory.Exists(profile)) return profile;
        var profiles = Path.Combine(root, "Profiles");
        var search = Directory.Exists(profiles) ? profiles : root;
        return Directory.EnumerateDirectories(search).FirstOrDefault(d => File.Exists(Path.Combine(d, "prefs.js")));
    }

    /// <summary>Firefox keeps its cache outside the profile (local app data, or ~/.cache on Unix).</summary>
    public static string FirefoxCache(string home, string profile) => OperatingSystem.IsWindows()
        ? Path.Combine(home, "AppData", "Local", "Mozilla", "Firefox", "Profiles", Path.GetFileName(profile), "cache2")
        : Path.Combine(home, ".cache", "mozilla", "firefox", Path.GetFileName(profile), "cache2");
}
