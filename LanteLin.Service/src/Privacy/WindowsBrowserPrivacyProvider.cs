using System.Text.Json;
using System.Text.RegularExpressions;
using LanteLin.Contracts;
using LanteLin.Core.Privacy;

namespace LanteLin.Service.Privacy;

/// <summary>
/// Reads the privacy settings of Chrome, Edge (Preferences JSON) and Firefox (prefs.js) from the
/// user's default profile, plus the extension count and whether a saved-password store exists.
/// Only settings, file names and sizes are read, never cookies, history or passwords.
/// </summary>
public sealed class WindowsBrowserPrivacyProvider : IBrowserPrivacyProvider
{
    /// <summary>
    /// Matches lines like user_pref("name", value). Group 2 is the raw value, quotes included. The
    /// greedy capture runs to the last "); " on the line.
    /// </summary>
    private static readonly Regex UserPref = new(@"^user_pref\(""([^""]+)"",\s*(.+)\);", RegexOptions.Compiled);

    private readonly string _home;

    /// <param name="homeRoot">The user's home folder; null for the current user's.</param>
    public WindowsBrowserPrivacyProvider(string? homeRoot = null)
    {
        _home = BrowserProfiles.Home(homeRoot);
    }

    public IReadOnlyList<BrowserPrivacyDto> Audit()
    {
        // Always yields three entries, in the order Chrome, Edge, Firefox, whether or not each
        // profile exists.
        var result = BrowserProfiles.Chromium.Select(b => Chromium(b, BrowserProfiles.ChromiumProfile(_home, b))).ToList();
        result.Add(Firefox());
        return result;
    }

    private static BrowserPrivacyDto Chromium(string browser, string profile)
    {
        var prefs = Path.Combine(profile, "Preferences");
        // A profile folder without a Preferences file reports as not found.
        if (!File.Exists(prefs)) return NotFound(browser);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(prefs));
            var root = doc.RootElement;
            // A missing key gives null, which reads as "Enabled". Only an explicit false reads as
            // "Disabled".
            bool? safe = Bool(root, "safebrowsing", "enabled");
            bool enhanced = Bool(root, "safebrowsing", "enhanced") == true;
            int? cookieMode = Get(root, "profile", "cookie_controls_mode") is { ValueKind: JsonValueKind.Number } m ? m.GetInt32() : null;
            // A cookie_controls_mode of 2 also counts as blocking third-party cookies.
            bool blockThirdParty = Bool(root, "profile", "block_third_party_cookies") == true || cookieMode == 2;
            var extensions = Path.Combine(profile, "Extensions");
            return new BrowserPrivacyDto(
                browser, true,
                safe == false ? "Disabled" : enhanced ? "Enhanced" : "Enabled",
                Get(root, "default_search_provider_data", "template_url_data", "short_name")?.GetString() ?? "Default",
                blockThirdParty ? "Blocked" : "Allowed",
                Bool(root, "autofill", "profile_enabled") != false,
                Directory.Exists(extensions) ? Directory.EnumerateDirectories(extensions).Count(d => Path.GetFileName(d) != "Temp") : 0,
                File.Exists(Path.Combine(profile, "Login Data")),
                null);
        }
        catch (Exception ex)
        {
            // The profile still counts as found here, because its Preferences file exists.
            return new BrowserPrivacyDto(browser, true, null, null, null, false, 0, false, "Preferences unreadable: " + ex.Message);
        }
    }

    private BrowserPrivacyDto Firefox()
    {
        string? profile;
        // Any exception while locating the profile is reported the same as no profile.
        try { profile = BrowserProfiles.FirefoxProfile(_home); }
        catch { profile = null; }
        if (profile is null) return NotFound(BrowserProfiles.Firefox);
        try
        {
            var prefs = new Dictionary<string, string>(StringComparer.Ordinal);
            var prefsFile = Path.Combine(profile, "prefs.js");
            if (File.Exists(prefsFile))
            {
                foreach (var line in File.ReadLines(prefsFile))
                {
                    var m = UserPref.Match(line.Trim());
                    // A later line for the same pref overwrites an earlier one. Spaces are trimmed
                    // before quotes, so "\"x\"" becomes x.
                    if (m.Success) prefs[m.Groups[1].Value] = m.Groups[2].Value.Trim().Trim('"');
                }
            }

            // Firefox's default cookie behaviour (5, total cookie protection) blocks third-party cookies.
            var cookies = prefs.GetValueOrDefault("network.cookie.cookieBehavior", "5");
            var extensions = Path.Combine(profile, "extensions");
            return new BrowserPrivacyDto(
                BrowserProfiles.Firefox, true,
                prefs.GetValueOrDefault("browser.safebrowsing.malware.enabled") == "false" ? "Disabled" : "Enabled",
                null,
                cookies == "0" ? "Allowed" : "Blocked",
                prefs.GetValueOrDefault("signon.autofillForms") != "false",
                Directory.Exists(extensions) ? Directory.EnumerateFileSystemEntries(extensions).Count() : 0,
                File.Exists(Path.Combine(profile, "logins.json")),
                null);
        }
        catch (Exception ex)
        {
            return new BrowserPrivacyDto(BrowserProfiles.Firefox, true, null, null, null, false, 0, false, "Preferences unreadable: " + ex.Message);
        }
    }

    private static BrowserPrivacyDto NotFound(string browser) =>
        new(browser, false, null, null, null, false, 0, false, "No profile found.");

    private static JsonElement? Get(JsonElement root, params string[] path)
    {
        var current = root;
        foreach (var name in path)
        {
            // Stops at the first step that is missing or not an object. Null means absent, not
            // JSON null.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out current)) return null;
        }

        return current;
    }

    private static bool? Bool(JsonElement root, params string[] path) =>
        Get(root, path) is { } e && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;
}
