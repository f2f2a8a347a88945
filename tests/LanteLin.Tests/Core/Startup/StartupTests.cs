/*
 * Exercises startup protection. A service compares autostart entries against a stored baseline and
 * logs baseline actions to an audit file, and a composite enumerator merges several sources,
 * including scheduled tasks parsed from schtasks CSV output. The first scan with no baseline
 * establishes one, and later scans report changes until the current set is accepted. A reset makes
 * the next scan establish a baseline again.
 */
using LanteLin.Core.Startup;

namespace LanteLin.Tests.Core.Startup;

public sealed class StartupTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Entries is settable so a test can change what the next scan sees.
    /// </summary>
    private sealed class FakeEnumerator : IAutostartEnumerator
    {
        public IReadOnlyList<AutostartEntry> Entries { get; set; } = Array.Empty<AutostartEntry>();
        public Task<IReadOnlyList<AutostartEntry>> EnumerateAsync(CancellationToken cancellationToken) => Task.FromResult(Entries);
    }

    private sealed class FakeRunner(string? output) : IScheduledTaskCommandRunner
    {
        public Task<string?> QueryAsync(CancellationToken cancellationToken) => Task.FromResult(output);
    }

    /// <summary>
    /// All test entries share one run key, so their names tell them apart.
    /// </summary>
    private static AutostartEntry Run(string name, string command) => new(AutostartSource.RunKey, @"HKCU\Run", name, command);

    [Fact]
    public async Task Scans_establish_then_diff_the_baseline_and_accept_and_reset_are_audited()
    {
        var enumerator = new FakeEnumerator { Entries = new[] { Run("a", "a.exe"), Run("b", "b.exe") } };
        var audit = new StartupBaselineAuditStore(Path.Combine(_dir.Path, "audit.log"));
        var service = new StartupProtectionService(enumerator, new StartupBaselineStore(Path.Combine(_dir.Path, "baseline.json")), audit: audit);

        var first = await service.ScanAsync(CancellationToken.None);
        // Entry a gets a new command, b is dropped and c appears, giving one change of each type.
        enumerator.Entries = new[] { Run("a", "a.exe --evil"), Run("c", "c.exe") };
        var second = await service.ScanAsync(CancellationToken.None);
        await service.AcceptCurrentAsBaselineAsync(CancellationToken.None);
        var third = await service.ScanAsync(CancellationToken.None);
        await service.ResetBaselineAsync(CancellationToken.None);
        var fourth = await service.ScanAsync(CancellationToken.None);

        Assert.Equal(StartupBaselineState.Established, first.BaselineState);
        Assert.Equal(StartupBaselineState.Compared, second.BaselineState);
        // Changes are expected in the order modified, added, removed.
        Assert.Equal(
            new[] { (StartupChangeType.Modified, "a"), (StartupChangeType.Added, "c"), (StartupChangeType.Removed, "b") },
            second.Changes.Select(c => (c.Type, c.Entry.Name)));
        Assert.Equal("a.exe", second.Changes[0].PreviousCommand);
        Assert.Empty(third.Changes);
        Assert.Equal(StartupBaselineState.Established, fourth.BaselineState);
        // Expected newest first: the fourth scan's establish, the reset, the accept, then the
        // first scan's establish; scans that only compare add no audit record.
        Assert.Equal(
            new[] { StartupBaselineAuditAction.Established, StartupBaselineAuditAction.Reset, StartupBaselineAuditAction.Accepted, StartupBaselineAuditAction.Established },
            service.ReadAudit(10).Select(r => r.Action));
    }

    [Fact]
    public async Task Corrupt_baseline_is_rebuilt_without_drift()
    {
        var path = _dir.File("baseline.json", "{ not json");
        var service = new StartupProtectionService(new FakeEnumerator { Entries = new[] { Run("a", "a.exe") } }, new StartupBaselineStore(path));

        var result = await service.ScanAsync(CancellationToken.None);

        // The corrupt baseline is rebuilt from the current entries and reported as Recreated with
        // no changes, and the rewritten file then loads cleanly.
        Assert.Equal(StartupBaselineState.Recreated, result.BaselineState);
        Assert.Empty(result.Changes);
        Assert.Equal(BaselineLoadStatus.Loaded, new StartupBaselineStore(path).Load().Status);
    }

    [Fact]
    public async Task Composite_joins_scheduled_tasks_parsed_from_schtasks_csv()
    {
        // The CSV repeats its header partway through and lists \Updater twice. The expected result
        // has a single \Updater, so repeated headers and duplicate rows are dropped. The last task
        // name holds a comma inside quotes, and its empty Task To Run field becomes a null
        // command.
        const string csv =
            "\"HostName\",\"TaskName\",\"Next Run Time\",\"Status\",\"Logon Mode\",\"Last Run Time\",\"Last Result\",\"Author\",\"Task To Run\"\r\n" +
            "\"PC\",\"\\Updater\",\"N/A\",\"Ready\",\"Interactive\",\"N/A\",\"0\",\"me\",\"C:\\u.exe /run\"\r\n" +
            "\"PC\",\"\\Updater\",\"N/A\",\"Ready\",\"Interactive\",\"N/A\",\"0\",\"me\",\"C:\\u.exe /run\"\r\n" +
            "\"HostName\",\"TaskName\",\"Next Run Time\",\"Status\",\"Logon Mode\",\"Last Run Time\",\"Last Result\",\"Author\",\"Task To Run\"\r\n" +
            "\"PC\",\"\\Sub\\Backup, nightly\",\"N/A\",\"Ready\",\"Interactive\",\"N/A\",\"0\",\"me\",\"\"\r\n";
        // The third source returns no output at all, which must add nothing rather than fail the
        // whole enumeration.
        var composite = new CompositeAutostartEnumerator(new IAutostartEnumerator[]
        {
            new FakeEnumerator { Entries = new[] { Run("a", "a.exe") } },
            new SchtasksScheduledTaskEnumerator(new FakeRunner(csv)),
            new SchtasksScheduledTaskEnumerator(new FakeRunner(null)),
        });

        var entries = await composite.EnumerateAsync(CancellationToken.None);

        // Entries keep source order: the fake's run-key entry first, then the parsed tasks.
        Assert.Equal(new[] { "a", @"\Updater", @"\Sub\Backup, nightly" }, entries.Select(e => e.Name));
        Assert.Equal(@"C:\u.exe /run", entries[1].Command);
        Assert.Null(entries[2].Command);
        Assert.Equal(AutostartSource.ScheduledTask, entries[2].Source);
    }
}
