/*
 * Runs the scan, history, quarantine, exclusion, real-time and schedule jobs against the shared
 * service, each test on a fresh Guid-named folder, and expects files whose names contain _threat
 * to be detected. StartAsync starts a Custom scan of one path, and WaitForEndAsync polls
 * StatusAsync through WaitForAsync until the job leaves Running, Paused, Idle and Queued or the
 * timeout passes. Tests that change settings restore the earlier SettingsDto and delete the
 * settings file if the home had none. Quarantine items a test creates are deleted again, so that
 * later quarantine counts are unaffected.
 */
using LanteLin.Contracts;
using LanteLin.Ipc.Client;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>Scanning jobs (J01-J04, J07, J34, B1, B2) reached through the started service's pipe.</summary>
[Collection(ServiceStartCollection.Name)]
public sealed class ScanningJobTests(ServiceStartFixture service)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task J01_on_demand_scan_pauses_resumes_and_cancels()
    {
        var folder = NewFolder(service.Root, "pause");
        // 20,000 empty files give the scan enough work that a pause sent right after the start
        // lands before the run can finish.
        const int files = 20_000;
        for (var i = 0; i < files; i++)
            File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), "");
        await using var client = service.CreateClient();

        // Paused: no file is scanned until the job is cancelled, and a cancel of the ended job is refused.
        var first = await StartAsync(client, folder);
        Assert.True((await client.PauseScanAsync(new PauseScanRequest(first), Ct)).Accepted);
        // The first 300 ms wait lets the pause settle. Across the second wait the state must stay
        // Paused and FilesScanned must not change.
        await Task.Delay(300);
        var paused = await StatusAsync(client, first);
        await Task.Delay(300);
        Assert.Equal(ScanState.Paused, (await StatusAsync(client, first)).State);
        Assert.Equal(paused.FilesScanned, (await StatusAsync(client, first)).FilesScanned);
        Assert.True((await client.CancelScanAsync(new CancelScanRequest(first), Ct)).Accepted);
        var cancelled = await WaitForEndAsync(client, first);
        Assert.Equal(ScanState.Cancelled, cancelled.State);
        // Fewer files than were created shows that the cancel stopped the run early. A second
        // cancel is refused because the job has already ended.
        Assert.True(cancelled.FilesScanned < files);
        Assert.False((await client.CancelScanAsync(new CancelScanRequest(first), Ct)).Accepted);

        // Resumed: the same job runs on to every file.
        var second = await StartAsync(client, folder);
        Assert.True((await client.PauseScanAsync(new PauseScanRequest(second), Ct)).Accepted);
        Assert.True((await client.ResumeScanAsync(new ResumeScanRequest(second), Ct)).Accepted);
        var done = await WaitForEndAsync(client, second);
        Assert.Equal(ScanState.Completed, done.State);
        Assert.Equal(files, done.FilesScanned);
    }

    [Fact]
    public async Task J02_scan_history_records_the_finished_run()
    {
        var folder = NewFolder(service.Root, "history");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        await using var client = service.CreateClient();

        var job = await StartAsync(client, folder);
        await WaitForEndAsync(client, job);

        // The history read asks for 500 runs and is matched by job id. A Custom run over two plain
        // files must complete with no threats.
        var run = Assert.Single((await client.GetScanHistoryAsync(500, Ct)).Runs, r => r.JobId == job);
        Assert.Equal(ScanType.Custom, run.Type);
        Assert.Equal(ScanState.Completed, run.FinalState);
        Assert.Equal(2, run.FilesScanned);
        Assert.Equal(0, run.ThreatsFound);
    }

    [Fact]
    public async Task J03_quarantine_item_is_read_restored_quarantined_again_and_deleted()
    {
        var folder = NewFolder(service.Root, "quarantine");
        var threat = Path.Combine(folder, "report_threat.txt");
        File.WriteAllText(threat, "flagged by name");
        await using var client = service.CreateClient();
        await WaitForEndAsync(client, await StartAsync(client, folder));
        // Exactly one quarantine item must record this original path, and its id drives every
        // later step of the test.
        var id = Assert.Single((await client.ListQuarantineAsync(Ct)).Items, i => i.OriginalPath == threat).Id;

        var item = (await client.GetQuarantineItemAsync(new GetQuarantineItemRequest(id), Ct)).Item;
        Assert.Equal(QuarantineStatus.Quarantined, item.Status);
        Assert.False(File.Exists(threat));

        // The original path is empty after quarantine, so restoring without overwrite must succeed
        // and bring back the exact content.
        Assert.True((await client.RestoreQuarantineItemAsync(new RestoreQuarantineRequest(id, Overwrite: false), Ct)).Result.Success);
        Assert.Equal("flagged by name", File.ReadAllText(threat));
        Assert.Equal(QuarantineStatus.Restored, (await client.GetQuarantineItemAsync(new GetQuarantineItemRequest(id), Ct)).Item.Status);

        // Quarantining the restored item again keeps the same id and moves the file off its
        // original path once more.
        Assert.True((await client.QuarantineItemNowAsync(new QuarantineNowRequest(id), Ct)).Result.Success);
        Assert.False(File.Exists(threat));
        var again = (await client.GetQuarantineItemAsync(new GetQuarantineItemRequest(id), Ct)).Item;
        Assert.Equal(QuarantineStatus.Quarantined, again.Status);

        Assert.True((await client.DeleteQuarantineItemAsync(new DeleteQuarantineRequest(id), Ct)).Result.Success);
        Assert.DoesNotContain((await client.ListQuarantineAsync(Ct)).Items, i => i.Id == id);
        // again was read before the deletion, so its QuarantinedPath can still be checked once the
        // item is gone.
        Assert.False(File.Exists(again.QuarantinedPath));
    }

    [Fact]
    public async Task J04_excluded_folder_is_listed_not_flagged_and_removed()
    {
        var folder = NewFolder(service.Root, "excluded");
        var threat = Path.Combine(folder, "kept_threat.txt");
        File.WriteAllText(threat, "flagged by name unless excluded");
        await using var client = service.CreateClient();

        // The exclusion covers the whole folder by path, and the scan then targets the threat file
        // inside that folder directly.
        var rule = (await client.AddExclusionAsync(
            new AddExclusionRequest(ExclusionKind.Path, folder, ExclusionReason.UserAccepted, "job test"), Ct)).Exclusion;
        try
        {
            Assert.Contains((await client.ListExclusionsAsync(Ct)).Exclusions, r => r.Id == rule.Id && r.Value == folder);
            var status = await WaitForEndAsync(client, await StartAsync(client, threat));
            Assert.Equal(0, status.ThreatsFound);
            Assert.True(File.Exists(threat));
        }
        finally
        {
            // Removal is asserted in the finally block, so the exclusion cannot outlive the test
            // and hide threats from later scans.
            Assert.True((await client.RemoveExclusionAsync(new RemoveExclusionRequest(rule.Id), Ct)).Removed);
        }
        Assert.DoesNotContain((await client.ListExclusionsAsync(Ct)).Exclusions, r => r.Id == rule.Id);
    }

    [Fact]
    public async Task J07_realtime_status_reports_the_running_monitor()
    {
        await using var client = service.CreateClient();
        var status = (await client.GetRealtimeStatusAsync(Ct)).Status;

        // On by default, watching the service's temp folder.
        Assert.True(status.RealtimeEnabled);
        Assert.Equal(RealtimeMonitoringState.Active, status.MonitoringState);
    }

    [Fact]
    public async Task J34_scan_intelligence_counts_quarantined_detections_by_folder_and_engine()
    {
        var folder = NewFolder(service.Root, "intel");
        File.WriteAllText(Path.Combine(folder, "one_threat.txt"), "x");
        File.WriteAllText(Path.Combine(folder, "two_threat.txt"), "y");
        await using var client = service.CreateClient();
        await WaitForEndAsync(client, await StartAsync(client, folder));
        try
        {
            // Trend[^1] is the last trend entry and must hold at least this run's two detections.
            // The threat and engine counts use >= because other tests add detections to them,
            // while the path count is exact for this unique folder.
            var intel = (await client.GetScanIntelligenceAsync(Ct)).Intelligence;

            Assert.Contains(intel.TopPaths, p => p.Key == folder && p.Count == 2);
            Assert.Contains(intel.TopThreats, t => t.Key == "Fake.Test.Threat" && t.Count >= 2);
            Assert.Contains(intel.EngineContribution, e => e.Key == "fake" && e.Count >= 2);
            Assert.True(intel.Trend[^1].Count >= 2);
        }
        finally
        {
            await DeleteQuarantinedUnderAsync(client, folder);
        }
    }

    [Fact]
    public async Task B1_realtime_quarantines_a_threat_dropped_in_a_watched_folder()
    {
        // The default watch list holds the temp folder (the fixture's TMPDIR); the folder list is
        // bound at start, the real-time quarantine switch applies live.
        var folder = NewFolder(service.TempDir, "realtime");
        var threat = Path.Combine(folder, "dropped_threat.txt");
        await using var client = service.CreateClient();
        var original = (await client.GetSettingsAsync(Ct)).Settings;
        var hadFile = File.Exists(SettingsFile);
        // Real-time auto-quarantine is switched on with a with-copy of the current settings, so
        // every other field keeps its value.
        Assert.True((await client.SaveSettingsAsync(
            new SaveSettingsRequest(original with { RealtimeAutoQuarantineEnabled = true }), Ct)).Success);
        try
        {
            // The file is written only after the switch has been saved, so its detection happens
            // with auto-quarantine on.
            File.WriteAllText(threat, "flagged by name");

            // Polls the quarantine list every 200 ms for up to 30 s for an entry at this path that
            // is still in Quarantined status.
            var item = await WaitForAsync(async () => (await client.ListQuarantineAsync(Ct)).Items
                .FirstOrDefault(i => i.OriginalPath == threat && i.Status == QuarantineStatus.Quarantined), 30);
            Assert.NotNull(item);
            Assert.False(File.Exists(threat));
            Assert.True((await client.GetRealtimeStatusAsync(Ct)).Status.Metrics.ThreatsFound >= 1);
        }
        finally
        {
            await DeleteQuarantinedUnderAsync(client, folder);
            await RestoreSettingsAsync(client, original, hadFile);
        }
    }

    [Fact]
    public async Task B2_saved_schedule_is_re_armed_and_runs_its_scan()
    {
        var folder = NewFolder(service.Root, "scheduled");
        var threat = Path.Combine(folder, "scheduled_threat.txt");
        File.WriteAllText(threat, "flagged by name");
        await using var client = service.CreateClient();
        var original = (await client.GetSettingsAsync(Ct)).Settings;
        var hadFile = File.Exists(SettingsFile);
        // The schedule has minute resolution: the first whole minute at least 10 s away (at most 70 s).
        var due = DateTime.Now.AddSeconds(70);
        // The schedule runs daily at the due hour and minute, as a Custom scan of this folder, and
        // does not wait for the machine to be idle.
        Assert.True((await client.SaveSettingsAsync(new SaveSettingsRequest(original with
        {
            ScheduledScanEnabled = true,
            ScheduledFrequency = ScheduleFrequency.Daily,
            ScheduledHour = due.Hour,
            ScheduledMinute = due.Minute,
            ScheduledScanType = ScanType.Custom,
            ScheduledCustomPath = folder,
            ScheduledRunOnlyWhenIdle = false,
        }), Ct)).Success);
        try
        {
            // The saved schedule must be mirrored as the scheduled task with id t1a-scan, and that
            // task must be enabled.
            var mirror = Assert.Single((await client.GetScheduledTasksAsync(Ct)).Tasks, t => t.Id == "t1a-scan");
            Assert.True(mirror.Enabled);

            // The wait of up to 90 s covers the at most 70 s until the due minute plus the scan
            // itself. On a timeout the failure message carries the service output.
            var item = await WaitForAsync(async () => (await client.ListQuarantineAsync(Ct)).Items
                .FirstOrDefault(i => i.OriginalPath == threat), 90);
            Assert.True(item is not null, service.Output);
        }
        finally
        {
            await RestoreSettingsAsync(client, original, hadFile);
            await DeleteQuarantinedUnderAsync(client, folder);
        }
    }

    private static string NewFolder(string parent, string name)
    {
        // Guid format "N" keeps the folder name unique and free of hyphens.
        var folder = Path.Combine(parent, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static async Task<Guid> StartAsync(NamedPipeScanControlClient client, string path) =>
        (await client.StartScanAsync(new StartScanRequest(new ScanRequest(ScanType.Custom, path)), Ct)).JobId;

    private static async Task<ScanStatus> StatusAsync(NamedPipeScanControlClient client, Guid job) =>
        (await client.GetScanStatusAsync(new GetScanStatusRequest(job), Ct)).Status;

    private static async Task<ScanStatus> WaitForEndAsync(NamedPipeScanControlClient client, Guid job)
    {
        var status = await WaitForAsync(async () =>
        {
            var s = await StatusAsync(client, job);
            // A status for another job id counts as not yet ended. The job has ended once its
            // state is none of Running, Paused, Idle or Queued, for example Completed or
            // Cancelled.
            return s.JobId == job && s.State is not (ScanState.Running or ScanState.Paused or ScanState.Idle or ScanState.Queued) ? s : null;
        }, 60);
        // Fails the test if the job is still running after 60 s.
        Assert.NotNull(status);
        return status;
    }

    /// <summary>
    /// Calls probe every 200 ms until it returns a value or the deadline passes. The probe made
    /// after the deadline is returned as it is, possibly null, for the caller to assert on.
    /// </summary>
    private static async Task<T?> WaitForAsync<T>(Func<Task<T?>> probe, int seconds) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await probe();
            if (value is not null || DateTime.UtcNow > deadline) return value;
            await Task.Delay(200);
        }
    }

    private static async Task DeleteQuarantinedUnderAsync(NamedPipeScanControlClient client, string folder)
    {
        // Matches items by an ordinal prefix of the test's folder path, whose Guid suffix keeps
        // other tests' items out. Each match is deleted one by one.
        foreach (var item in (await client.ListQuarantineAsync(Ct)).Items.Where(i => i.OriginalPath.StartsWith(folder, StringComparison.Ordinal)))
            await client.DeleteQuarantineItemAsync(new DeleteQuarantineRequest(item.Id), Ct);
    }

    /// <summary>Saves the earlier settings back (applied live), then removes the settings file a
    /// fresh home did not hold, so later tests still see the defaults.</summary>
    private async Task RestoreSettingsAsync(NamedPipeScanControlClient client, SettingsDto original, bool hadFile)
    {
        await client.SaveSettingsAsync(new SaveSettingsRequest(original), Ct);
        if (!hadFile) File.Delete(SettingsFile);
    }

    /// <summary>
    /// The settings file lives under the fixture's home. B1 and B2 check whether it exists before
    /// saving, so the restore knows whether to delete it afterwards.
    /// </summary>
    private string SettingsFile => Path.Combine(service.HomeDir, ".config", "LanteLin", "settings.json");
}
