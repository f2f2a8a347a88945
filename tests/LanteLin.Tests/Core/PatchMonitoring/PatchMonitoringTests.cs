/*
 * Tests patch status classification by combining fake installed-app lists with version providers.
 * Providers are passed in order, winget first and then the curated baseline. The expected results
 * show winget's version taking the lead and the baseline covering apps winget does not list.
 * Statuses come back as strings through the command handler's rescan response, and Classify is
 * also called directly to check staleness and version comparison.
 */
using LanteLin.Core.PatchMonitoring;

namespace LanteLin.Tests.Core.PatchMonitoring;

public sealed class PatchMonitoringTests
{
    private static readonly DateTimeOffset Now = new(2026, 7, 1, 0, 0, 0, TimeSpan.Zero);

    private sealed class FakeInstalled(params InstalledApp[] apps) : IInstalledSoftwareProvider
    {
        public Task<IReadOnlyList<InstalledApp>> GetAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<InstalledApp>>(apps);
    }

    private sealed class FakeWinget(string? output) : IWingetRunner
    {
        public Task<string?> ListAsync(CancellationToken cancellationToken) => Task.FromResult(output);
    }

    [Fact]
    public async Task Winget_versions_lead_and_the_curated_baseline_fills_in()
    {
        // Fixed-width list output; Notepad++ has an empty Available column, and its expected
        // recommended version is its own current 8.7.
        const string list =
            "Name              Id                   Version  Available Source\n" +
            "------------------------------------------------------------------\n" +
            "Mozilla Firefox   Mozilla.Firefox      120.0    128.0     winget\n" +
            "Notepad++         Notepad++.Notepad++  8.7                winget\n";
        var service = new PatchMonitoringService(
            new FakeInstalled(
                new InstalledApp("Mozilla Firefox", "120.0"),
                new InstalledApp("Notepad++", "8.7"),
                new InstalledApp("7-Zip 23.01", "23.01"),
                new InstalledApp("Internal Tool", "1.0"),
                new InstalledApp("Google Chrome", "n/a")),
            new IRecommendedVersionProvider[] { new WingetVersionProvider(new FakeWinget(list), () => Now), new CuratedVersionBaselineProvider() },
            nowUtc: () => Now);

        var handler = new PatchCommandHandler(service);
        var status = (await handler.RescanAsync(new LanteLin.Contracts.RescanPatchesRequest(), CancellationToken.None)).Status;

        // Keyed by name, so the five app names must be unique or ToDictionary throws.
        var byName = status.Findings.ToDictionary(f => f.Name, f => (f.Status, f.RecommendedVersion));
        Assert.Equal(("Outdated", "128.0"), byName["Mozilla Firefox"]);
        Assert.Equal(("UpToDate", "8.7"), byName["Notepad++"]);
        // 7-Zip does not appear in the winget output, so its recommended version has to come from
        // the curated baseline.
        Assert.Equal(("Outdated", "24.06"), byName["7-Zip 23.01"]);
        Assert.Equal("NotTracked", byName["Internal Tool"].Status);
        // An unknown app is NotTracked, while a tracked app with a non-numeric installed version
        // is Unknown rather than Outdated.
        Assert.Equal("Unknown", byName["Google Chrome"].Status);
        // Coverage counts all five apps, four tracked (every app except Internal Tool, including
        // Chrome), and two outdated (Firefox and 7-Zip).
        Assert.Equal((5, 4, 2), (status.Coverage.Total, status.Coverage.Tracked, status.Coverage.Outdated));
    }

    [Fact]
    public async Task Missing_winget_is_unavailable_and_an_old_baseline_is_stale()
    {
        // A null runner output must give an Unavailable provider status, not an exception.
        var winget = await new WingetVersionProvider(new FakeWinget(null)).GetRecommendedAsync(new[] { new InstalledApp("x", "1") }, CancellationToken.None);
        var rec = new RecommendedVersion("2.0", Now.AddDays(-400), "curated-baseline");

        Assert.Equal(PatchProviderStatus.Unavailable, winget.Status);
        // A recommendation 400 days old is past the default stale limit, so 1.0 against 2.0
        // reports BaselineStale instead of Outdated.
        Assert.Equal(PatchStatus.BaselineStale, PatchMonitoringService.Classify("1.0", rec, Now, PatchMonitoringService.DefaultStaleAfter));
        // The same old recommendation still yields UpToDate when the versions match, and 2.0.0
        // compares equal to 2.0.
        Assert.Equal(PatchStatus.UpToDate, PatchMonitoringService.Classify("2.0.0", rec, Now, PatchMonitoringService.DefaultStaleAfter));
    }
}
