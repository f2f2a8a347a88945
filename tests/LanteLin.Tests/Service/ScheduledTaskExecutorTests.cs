/*
 * Runs the service's scheduled-task executor against real report and report-pack handlers whose
 * schedule, history and pack files live in a scratch folder. A snapshot provider that returns the
 * same one-section report for any kind feeds both handlers. The test first saves a two-kind CSV
 * pack, then runs three tasks through one executor: one targeting a report kind, one targeting the
 * saved pack's id, and one targeting an unknown id. It then checks each result and the files left
 * in the Reports folder.
 */
using LanteLin.Contracts;
using LanteLin.Core.Reports;
using LanteLin.Service.Scheduling2;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Service;

public sealed class ScheduledTaskExecutorTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Report_and_pack_tasks_are_exported_into_the_reports_folder_and_an_unknown_pack_fails()
    {
        var provider = new FixedSnapshot();
        var reports = new ReportCommandHandler(provider,
            new ReportScheduleStore(Path.Combine(_dir.Path, "schedule.json")), new ReportHistoryStore(Path.Combine(_dir.Path, "history.log")));
        var packStore = new ReportPackStore(Path.Combine(_dir.Path, "packs.json"));
        var packs = new ReportPackCommandHandler(provider, packStore);
        // The pack is saved with an empty id, so the id used as a task target is read back from
        // the answer rather than assumed.
        var saved = await packs.SavePackAsync(new SaveReportPackRequest(new ReportPackDto("", "Weekly", new[] { ReportKind.Security, ReportKind.Privacy }, ReportFormat.Csv)), CancellationToken.None);
        string outDir = Path.Combine(_dir.Path, "Reports");
        var executor = new ServiceScheduledTaskExecutor(reports, packs, outDir);

        // All three runs reuse one task shape; only the target string differs, here the name of a
        // report kind.
        var report = await executor.RunAsync(Task("Security"), CancellationToken.None);
        var pack = await executor.RunAsync(Task(saved.Pack!.Id), CancellationToken.None);
        var missing = await executor.RunAsync(Task("no-such-pack"), CancellationToken.None);

        // The executor answers a (Success, Error) tuple, so a successful run compares equal to
        // (true, null).
        Assert.Equal((true, (string?)null), report);
        Assert.Equal((true, (string?)null), pack);
        Assert.False(missing.Success);
        Assert.Contains("no-such-pack", missing.Error);
        var files = Directory.GetFiles(outDir).Select(Path.GetFileName).Order().ToArray();
        // Two files: the report task writes HTML and the two-kind pack writes one CSV, while the
        // failed run writes nothing.
        Assert.Equal(2, files.Length);
        Assert.Contains(files, f => f!.EndsWith(".html"));
        Assert.Contains(files, f => f!.EndsWith(".csv"));
    }

    /// <summary>
    /// Everything but the target is fixed, including the id "t1", the Protection type and a daily
    /// frequency.
    /// </summary>
    private static ScheduledTaskDto Task(string target) =>
        new("t1", "Export", ScheduledTaskType.Protection, target, ScheduleFrequency.Daily, 6, true, null, "", null, false);

    /// <summary>
    /// Uses the kind's name as the report title and a fixed score of 80 with one section and one
    /// row, so exports have content whatever kind is asked for.
    /// </summary>
    private sealed class FixedSnapshot : IReportSnapshotProvider
    {
        public Task<ReportDto> BuildAsync(ReportKind kind, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
            System.Threading.Tasks.Task.FromResult(new ReportDto(nowUtc, kind.ToString(), kind + " report", "Pro", 80, "Good",
                new[] { new ReportSectionDto("Section", new[] { new ReportRowDto("Field", "Value") }) }));
    }
}
