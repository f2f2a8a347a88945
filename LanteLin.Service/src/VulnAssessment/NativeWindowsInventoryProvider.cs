/*
 * Builds a snapshot of the Windows machine from the registry: the OS product name and build,
 * installed programs from the Uninstall keys of several hives and views, and browser versions.
 * Collect runs each source in its own try block, so a failing source only raises an error count.
 * It then removes duplicates and grades the result as Ok, Degraded or Error. Browsers come from
 * update beacon keys first and then from matching program names. Deduplication keeps the first
 * entry per browser family, so beacon versions win. Cancellation is checked while walking
 * Uninstall entries and ends the whole collection.
 */
using Microsoft.Win32;
using LanteLin.Core.VulnAssessment;

namespace LanteLin.Service.VulnAssessment;

public sealed class NativeWindowsInventoryProvider : IInventoryProvider
{
    public string Id => "native-inventory";

    /// <summary>
    /// Registry reads are synchronous, so the work is moved to the thread pool. A token that is
    /// already cancelled before the work starts yields a cancelled task without running Collect.
    /// </summary>
    public Task<InventoryResult> CollectAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static InventoryResult Collect(CancellationToken ct)
    {
        string? os = null, build = null;
        var osVersion = 0;
        var software = new List<InstalledSoftware>();
        var browsers = new List<BrowserInfo>();
        var errors = 0;

        // A missing CurrentVersion key returns nulls without throwing, so it does not count as an
        // error; only exceptions raise the error count.
        try
        {
            (os, build, osVersion) = ReadOs();
        }
        catch
        {
            errors++;
        }

        // Both the 64-bit and 32-bit machine views are read, and entries found in both are merged
        // later by DedupeSoftware. OperationCanceledException is rethrown so that cancellation
        // ends Collect instead of counting as an error.
        try { ReadUninstall(RegistryHive.LocalMachine, RegistryView.Registry64, software, ct); } catch (OperationCanceledException) { throw; } catch { errors++; }
        try { ReadUninstall(RegistryHive.LocalMachine, RegistryView.Registry32, software, ct); } catch (OperationCanceledException) { throw; } catch { errors++; }
        try { ReadUninstall(RegistryHive.CurrentUser, RegistryView.Default, software, ct); } catch (OperationCanceledException) { throw; } catch { errors++; }
        // Must run after the Uninstall reads because it scans the collected software list for
        // browser names.
        try { CollectBrowsers(browsers, software); } catch { errors++; }

        var inventory = new SystemInventory(
            OsCaption: os,
            OsVersion: build,
            OsBuild: osVersion,
            Software: DedupeSoftware(software),
            Browsers: DedupeBrowsers(browsers),
            InstalledUpdates: Array.Empty<string>(),
            Packages: Array.Empty<InstalledPackage>());

        // The result is Error only when neither the OS nor any program was found; otherwise any
        // failed source makes it Degraded. The count is taken before deduplication, which cannot
        // turn a non-empty list into an empty one.
        var state = os is null && software.Count == 0
            ? VulnProviderState.Error
            : errors > 0
                ? VulnProviderState.Degraded
                : VulnProviderState.Ok;

        return new InventoryResult(inventory, state,
            state == VulnProviderState.Degraded ? "Some inventory sources could not be read." : null);
    }

    private static (string? Os, string? Build, int Code) ReadOs()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (key is null)
        {
            return (null, null, 0);
        }

        var productName = key.GetValue("ProductName") as string;
        // Falls back to ReleaseId when DisplayVersion is missing.
        var displayVersion = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
        var buildStr = key.GetValue("CurrentBuildNumber") as string;
        // A missing or non-numeric build leaves code at 0.
        int.TryParse(buildStr, out var code);

        string? build = null;
        if (!string.IsNullOrWhiteSpace(buildStr))
        {
            // UBR is read as a DWORD and appended as a revision. For example, build "22631", UBR
            // 3296 and display version "23H2" give "23H2 (Build 22631.3296)"; without a display
            // version the result is "Build 22631.3296".
            var ubr = key.GetValue("UBR") as int? is { } u ? "." + u : string.Empty;
            build = string.IsNullOrWhiteSpace(displayVersion)
                ? $"Build {buildStr}{ubr}"
                : $"{displayVersion} (Build {buildStr}{ubr})";
        }

        return (productName, build, code);
    }

    private static void ReadUninstall(RegistryHive hive, RegistryView view,
        List<InstalledSoftware> sink, CancellationToken ct)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall is null)
        {
            return;
        }

        foreach (var subName in uninstall.GetSubKeyNames())
        {
            // Checked outside the per-entry try so the catch below cannot swallow cancellation.
            ct.ThrowIfCancellationRequested();
            try
            {
                using var sk = uninstall.OpenSubKey(subName);
                if (sk is null)
                {
                    continue;
                }

                // Only entries with a non-blank DisplayName and without SystemComponent set to 1
                // are recorded.
                if (sk.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (sk.GetValue("SystemComponent") is int sys && sys == 1)
                {
                    continue;
                }

                var version = sk.GetValue("DisplayVersion") as string;
                var publisher = sk.GetValue("Publisher") as string;
                // A blank version or publisher becomes null rather than an empty string. Names are
                // trimmed, which also shapes the dedup keys.
                sink.Add(new InstalledSoftware(name.Trim(),
                    string.IsNullOrWhiteSpace(version) ? null : version.Trim(),
                    string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim()));
            }
            catch
            {
                // skip unreadable entry
            }
        }
    }

    private static void CollectBrowsers(List<BrowserInfo> sink, List<InstalledSoftware> software)
    {
        // The per-user beacon is tried first, then the machine 32-bit view; the first non-null
        // string wins.
        AddBrowser(sink, "Google Chrome", ReadString(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Google\Chrome\BLBeacon", "version")
                                        ?? ReadString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Google\Chrome\BLBeacon", "version"));
        AddBrowser(sink, "Microsoft Edge", ReadString(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Edge\BLBeacon", "version")
                                        ?? ReadString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Edge\BLBeacon", "version"));
        AddBrowser(sink, "Mozilla Firefox", ReadString(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Mozilla\Mozilla Firefox", "CurrentVersion")
                                          ?? ReadString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Mozilla\Mozilla Firefox", "CurrentVersion"));

        // Any program whose name contains a browser word, ignoring case, is added with its
        // Uninstall version. A name containing two such words is added once per word, and
        // DedupeBrowsers later keeps only the first.
        foreach (var item in software)
        {
            var browserNames = new[] { "Chrome", "Edge", "Firefox", "Opera", "Brave", "Vivaldi" };
            foreach (var b in browserNames)
            {
                if (item.Name.Contains(b, StringComparison.OrdinalIgnoreCase))
                {
                    AddBrowser(sink, item.Name, item.Version);
                }
            }
        }
    }

    private static void AddBrowser(List<BrowserInfo> sink, string name, string? version)
    {
        // A blank version drops the browser entirely, so a browser found without a version is not
        // reported.
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        sink.Add(new BrowserInfo(name, version.Trim()));
    }

    private static string? ReadString(RegistryHive hive, RegistryView view, string subkey, string value)
    {
        // Returns null when the subkey is absent or the value is not a string. Exceptions
        // propagate to the caller of CollectBrowsers, where a single failure abandons all the
        // remaining browser lookups.
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(subkey);
        return key?.GetValue(value) as string;
    }

    private static IReadOnlyList<InstalledSoftware> DedupeSoftware(List<InstalledSoftware> items)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<InstalledSoftware>();
        foreach (var item in items)
        {
            // The key joins name and version and is compared ignoring case. So "App|1.0" and
            // "app|1.0" collapse, while two versions of one program both stay; a null version
            // gives "App|". The first occurrence is kept, which favours the 64-bit view, then the
            // 32-bit view, then per-user.
            var key = item.Name + "|" + item.Version;
            if (seen.Add(key))
            {
                result.Add(item);
            }
        }

        return result;
    }

    private static IReadOnlyList<BrowserInfo> DedupeBrowsers(List<BrowserInfo> items)
    {
        var map = new Dictionary<string, BrowserInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // The first item of each family wins, so beacon entries, which are added first, take
            // precedence over Uninstall name matches.
            var key = Family(item.Name);
            if (!map.ContainsKey(key))
            {
                map[key] = item;
            }
        }

        return map.Values.ToArray();
    }

    private static string Family(string name)
    {
        // List order decides ties: a name containing both "Chrome" and "Edge" maps to "Chrome". A
        // name matching none keeps itself as the key, so it only merges with the same name
        // ignoring case.
        foreach (var f in new[] { "Chrome", "Edge", "Firefox", "Opera", "Brave", "Vivaldi" })
        {
            if (name.Contains(f, StringComparison.OrdinalIgnoreCase))
            {
                return f;
            }
        }

        return name;
    }
}
