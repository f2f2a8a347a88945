/*
 * Talks to the one service process the collection fixture starts, so tests share its quarantine,
 * settings and data, and each test opens its own pipe client. The scan test waits for a job to
 * finish on a two-file folder and then removes the quarantine entry it caused. The status test
 * checks that both status and settings answer. The watchdog test launches a second process in the
 * same environment and, when the shared data folder is writable, reads the audited pass back
 * through the running service.
 */
using LanteLin.Contracts;

namespace LanteLin.Tests.Service;

/// <summary>The started service answers through the pipe client, as the shells and the bridge reach it.</summary>
[Collection(ServiceStartCollection.Name)]
public sealed class ServiceStartTests(ServiceStartFixture service)
{
    [Fact]
    public async Task On_demand_scan_of_a_folder_runs_to_completion_and_quarantines_the_threat()
    {
        // A unique subfolder under the fixture root keeps repeated runs from scanning each other's
        // files.
        var folder = Path.Combine(service.Root, "scan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var clean = Path.Combine(folder, "notes.txt");
        var threat = Path.Combine(folder, "invoice_threat.txt");
        await File.WriteAllTextAsync(clean, "nothing to see");
        // The word "threat" in the file name is what makes the fake engine flag this file; the
        // content does not matter.
        await File.WriteAllTextAsync(threat, "the dev-only fake engine flags this file by its name");
        await using var client = service.CreateClient();

        var started = await client.StartScanAsync(
            new StartScanRequest(new ScanRequest(ScanType.Custom, folder)), CancellationToken.None);
        ScanStatus status;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        do
        {
            await Task.Delay(200);
            status = (await client.GetScanStatusAsync(new GetScanStatusRequest(started.JobId), CancellationToken.None)).Status;
        } while (status.State is ScanState.Running or ScanState.Idle && DateTime.UtcNow < deadline);

        Assert.Equal(ScanState.Completed, status.State);
        // Both files are counted, but only the one named as a threat is found.
        Assert.Equal(2, status.FilesScanned);
        Assert.Equal(1, status.ThreatsFound);
        Assert.True(File.Exists(clean));
        // Quarantine moves the threat away from its original path and leaves the clean file
        // untouched.
        Assert.False(File.Exists(threat));
        var item = Assert.Single((await client.ListQuarantineAsync(CancellationToken.None)).Items, i => i.OriginalPath == threat);
        Assert.Equal("Fake.Test.Threat", item.ThreatName);
        // The shared service keeps its quarantine across tests, so the item this test made is
        // deleted.
        await client.DeleteQuarantineItemAsync(new DeleteQuarantineRequest(item.Id), CancellationToken.None);
    }

    [Fact]
    public async Task Service_status_and_settings_answer()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetServiceStatusAsync(CancellationToken.None)).Status;
        var settings = await client.GetSettingsAsync(CancellationToken.None);

        // Off Windows there is no service control manager to ask.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(ServiceStateDto.Unknown, status.State);
        // Other tests sharing this service save settings: the answer carries the settings the service runs with.
        Assert.True(settings.Settings.SchemaVersion > 0);
    }

    [Fact]
    public async Task Watchdog_mode_runs_one_pass_and_exits()
    {
        // Runs the service program again with --watchdog, in the fixture's temp and home folders.
        using var watchdog = service.Start("--watchdog");
        // Standard output is read to the end before waiting for exit, so a full output pipe cannot
        // block the child.
        var output = await watchdog.StandardOutput.ReadToEndAsync();
        await watchdog.WaitForExitAsync();

        Assert.Equal(0, watchdog.ExitCode);
        // Off Windows the service state can't be read, so the pass restarts nothing and audits that.
        Assert.Contains("LanteLin watchdog pass: None", output);
        // The watchdog history sits in the shared data folder, which is writable only as root, so
        // it is checked only then.
        if (CanWrite(ServiceStartFixture.SharedDataDir))
        {
            await using var client = service.CreateClient();
            var history = await client.GetWatchdogHistoryAsync(10, CancellationToken.None);
            Assert.Contains(history.Items, i => i.Action == "Indeterminate");
        }
    }

    /// <summary>
    /// Probes writability by creating the folder and then writing and deleting a uniquely named
    /// file. Any exception counts as not writable.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
