using LanteLin.Contracts;
using LanteLin.Service.Privacy;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Service;

/// <summary>Browser profiles laid out under a fake home folder, in each OS's own layout.</summary>
public sealed class BrowserPrivacyAdapterTests : IDisposable
{
    private readonly ScratchFolder _home = new();

    public void Dispose() => _home.Dispose();

    private string ChromeProfile => OperatingSystem.IsWindows() ? @"AppData\Local\Google\Chrome\User Data\Default" : ".config/google-chrome/Default";

    private string FirefoxRoot => OperatingSystem.IsWindows() ? @"AppData\Roaming\Mozilla\Firefox" : ".mozilla/firefox";

    [Fact]
    public void Audit_reads_chrome_preferences_and_firefox_prefs_and_reports_missing_edge()
    {
        _home.File(Path.Combine(ChromeProfile, "Preferences"),
            """{"safebrowsing":{"enabled":false},"profile":{"cookie_controls_mode":0},"autofill":{"profile_enabled":false},"default_search_provider_data":{"template_url_data":{"short_name":"DuckDuckGo"}}}""");
        _home.File(Path.Combine(ChromeProfile, "Extensions", "abc", "1.0", "manifest.json"), "{}");
        _home.File(Path.Combine(ChromeProfile, "Login Data"), "x");
        _home.File(Path.Combine(FirefoxRoot, "profiles.ini"), "[Profile0]\nName=default\nPath=Profiles/x.default\nDefault=1\n");
        _home.File(Path.Combine(FirefoxRoot, "Profiles", "x.default", "prefs.js"),
            "user_pref(\"network.cookie.cookieBehavior\", 0);\nuser_pref(\"signon.autofillForms\", false);\n");

        var audit = new WindowsBrowserPrivacyProvider(_home.Path).Audit().ToDictionary(b => b.Browser);

        Assert.Equal(new BrowserPrivacyDto("Chrome", true, "Disabled", "DuckDuckGo", "Allowed", false, 1, true, null), audit["Chrome"]);
        Assert.False(audit["Edge"].ProfileFound);
        Assert.Equal(new BrowserPrivacyDto("Firefox", true, "Enabled", null, "Allowed", false, 0, false, null), audit["Firefox"]);
    }

    [Fact]
    public void Cleaner_deletes_only_the_confirmed_kinds_and_skips_downloads_with_a_reason()
    {
        _home.File(Path.Combine(ChromeProfile, "Cache", "Cache_Data", "f_000001"), "0123456789");
        _home.File(Path.Combine(ChromeProfile, "History"), "hist");
        var cleaner = new WindowsBrowserCleaner(_home.Path);

        Assert.False(cleaner.Clean(new CleanBrowserDataRequest("Chrome", false, true, true, true, true)).Success);
        var r = cleaner.Clean(new CleanBrowserDataRequest("Chrome", true, Cache: true, Cookies: false, History: false, Downloads: true));

        Assert.True(r.Success);
        Assert.Equal(10, r.BytesFreed);
        Assert.Equal(new[] { "Cache" }, r.Cleared);
        Assert.Single(r.Skipped);
        Assert.False(Directory.Exists(Path.Combine(_home.Path, ChromeProfile, "Cache")));
        Assert.True(File.Exists(Path.Combine(_home.Path, ChromeProfile, "History")));
        Assert.False(cleaner.Clean(new CleanBrowserDataRequest("Edge", true, true, false, false, false)).Success);
    }
}
