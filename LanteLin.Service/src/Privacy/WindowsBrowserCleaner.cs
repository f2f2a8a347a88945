using LanteLin.Contracts;
using LanteLin.Core.Privacy;

namespace LanteLin.Service.Privacy;

/// <summary>
/// Deletes the data kinds a confirmed request names from one browser's default profile: the cache
/// folders, the cookie store, the history files. Chromium keeps downloads inside its history file
/// and Firefox keeps history and downloads with the bookmarks, so those are skipped with a reason
/// rather than deleted. A file in use (browser open) is skipped.
/// </summary>
public sealed class WindowsBrowserCleaner : IBrowserCleaner
{
    private readonly string _home;

    /// <param name="homeRoot">The user's home folder; null for the current user's.</param>
    public WindowsBrowserCleaner(string? homeRoot = null)
    {
        _home = BrowserProfiles.Home(homeRoot);
    }

    public CleanBrowserDataResponse Clean(CleanBrowserDataRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An unconfirmed request deletes nothing and reports failure with zero bytes freed.
        if (!request.Confirmed)
            return new CleanBrowserDataResponse(false, 0, Array.Empty<string>(), Array.Empty<string>(), "Cleanup not confirmed.");

        var kinds = new List<(string Kind, bool Wanted, string[] Paths, string? SkipReason)>();
        // The match ignores case. The canonical name found here, not the request's spelling, picks
        // the profile folder.
        var chromium = BrowserProfiles.Chromium.FirstOrDefault(b => b.Equals(request.Browser, StringComparison.OrdinalIgnoreCase));
        if (chromium is not null)
        {
            var p = BrowserProfiles.ChromiumProfile(_home, chromium);
            // A missing profile ends the call before any file is touched.
            if (!Directory.Exists(p)) return NoProfile(request.Browser);
            kinds.Add(("Cache", request.Cache, new[] { Path.Combine(p, "Cache"), Path.Combine(p, "Code Cache"), Path.Combine(p, "GPUCache") }, null));
            // Cookie files are listed both at the profile root and under Network. A path that does
            // not exist adds nothing.
            kinds.Add(("Cookies", request.Cookies, new[] { Path.Combine(p, "Cookies"), Path.Combine(p, "Cookies-journal"), Path.Combine(p, "Network", "Cookies"), Path.Combine(p, "Network", "Cookies-journal") }, null));
            kinds.Add(("History", request.History, new[] { Path.Combine(p, "History"), Path.Combine(p, "History-journal"), Path.Combine(p, "Visited Links"), Path.Combine(p, "Top Sites") }, null));
            kinds.Add(("Downloads", request.Downloads, Array.Empty<string>(), "Downloads are kept in the history file; clear History to remove them."));
        }
        else if (request.Browser.Equals(BrowserProfiles.Firefox, StringComparison.OrdinalIgnoreCase))
        {
            var p = BrowserProfiles.FirefoxProfile(_home);
            if (p is null) return NoProfile(request.Browser);
            // Both the cache outside the profile and a cache2 folder inside it are cleared.
            kinds.Add(("Cache", request.Cache, new[] { BrowserProfiles.FirefoxCache(_home, p), Path.Combine(p, "cache2") }, null));
            kinds.Add(("Cookies", request.Cookies, new[] { Path.Combine(p, "cookies.sqlite"), Path.Combine(p, "cookies.sqlite-wal") }, null));
            kinds.Add(("History", request.History, Array.Empty<string>(), "Firefox keeps history with the bookmarks (places.sqlite); clear it in Firefox."));
            kinds.Add(("Downloads", request.Downloads, Array.Empty<string>(), "Firefox keeps downloads with the bookmarks (places.sqlite); clear them in Firefox."));
        }
        else
        {
            return new CleanBrowserDataResponse(false, 0, Array.Empty<string>(), Array.Empty<string>(), $"Unknown browser: {request.Browser}");
        }

        long freed = 0;
        var cleared = new List<string>();
        var skipped = new List<string>();
        // Kinds not asked for are passed over silently. A wanted kind with a skip reason goes to
        // skipped without touching any file.
        foreach (var (kind, wanted, paths, skipReason) in kinds.Where(k => k.Wanted))
        {
            if (skipReason is not null) { skipped.Add($"{kind}: {skipReason}"); continue; }
            bool inUse = false;
            foreach (var path in paths)
            {
                // A failing path does not stop the others of the same kind. A folder that fails
                // partway adds nothing to freed, even if some of its files were removed.
                try { freed += Delete(path); }
                catch (IOException) { inUse = true; }
                catch (UnauthorizedAccessException) { inUse = true; }
            }

            // One failing path is enough to report the whole kind as in use.
            if (inUse) skipped.Add($"{kind}: some files are in use (close {request.Browser} and retry).");
            else cleared.Add(kind);
        }

        // Success means nothing was skipped or at least one kind was cleared. For example, Firefox
        // with only History asked gives one skip and no clear, so false.
        return new CleanBrowserDataResponse(skipped.Count == 0 || cleared.Count > 0, freed, cleared, skipped, null);
    }

    private static long Delete(string path)
    {
        if (File.Exists(path))
        {
            long size = new FileInfo(path).Length;
            File.Delete(path);
            return size;
        }

        if (!Directory.Exists(path)) return 0;
        // Sizes are summed before the delete, because the files are gone afterwards.
        long total = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Directory.Delete(path, recursive: true);
        return total;
    }

    private static CleanBrowserDataResponse NoProfile(string browser) =>
        new(false, 0, Array.Empty<string>(), Array.Empty<string>(), $"No {browser} profile found.");
}
