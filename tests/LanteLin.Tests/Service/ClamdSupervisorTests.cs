using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using LanteLin.Core.Hosting;
using LanteLin.Engines.Abstractions;
using LanteLin.Engines.ClamAv;
using LanteLin.Service.Scanning;
using LanteLin.Tests.Core;
using LanteLin.Tests.Engines;

namespace LanteLin.Tests.Service;

/// <summary>The supervisor runs Debian's clamd on a loopback port over a one-signature database written here.</summary>
public sealed class ClamdSupervisorTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Supervised_clamd_detects_the_sample_comes_back_after_a_crash_and_stops_on_dispose()
    {
        int port = ClamdFixture.FreeLoopbackPort();
        string db = Path.Combine(_dir.Path, "db");
        Directory.CreateDirectory(db);
        byte[] sample = Encoding.UTF8.GetBytes(ClamdFixture.ThreatContent);
        File.WriteAllText(Path.Combine(db, "test.hdb"), $"{Convert.ToHexStringLower(MD5.HashData(sample))}:{sample.Length}:{ClamdFixture.SignatureName}\n");
        string threat = _dir.File("sample.txt", ClamdFixture.ThreatContent);
        var provisioning = new ClamdProvisioning(true, "/usr/sbin/clamd", null, true, db, Path.Combine(_dir.Path, "work"), "127.0.0.1", port);
        var engine = new ClamAvScanEngine(ClamdConfiguration.Default with { Host = "127.0.0.1", Port = port });
        using var supervisor = new ClamdSupervisor(provisioning, 1024 * 1024, NullServiceLog.Instance);
        var status = new ClamAvStatusProvider(engine, true, $"127.0.0.1:{port}", () => supervisor);
        supervisor.Start();
        Assert.StartsWith("running", supervisor.StatusDetail);
        await WaitReachableAsync(engine);

        var verdict = await engine.ScanForVerdictAsync(threat, CancellationToken.None);
        Assert.Equal(EngineOutcome.Threat, verdict.Outcome);
        Assert.Contains(ClamdFixture.SignatureName, verdict.ThreatName);
        var dto = await status.GetAsync(CancellationToken.None);
        Assert.True(dto.Reachable);
        Assert.Equal(ClamAvEnginePhase.Ready, dto.Phase);

        foreach (var p in OurClamd()) { p.Kill(); p.WaitForExit(5000); }
        await WaitReachableAsync(engine);

        supervisor.Dispose();
        Assert.Empty(OurClamd());
        Assert.False((await engine.CheckHealthAsync(CancellationToken.None)).IsAvailable);
        Assert.Equal(ClamAvEnginePhase.Offline, (await status.GetAsync(CancellationToken.None)).Phase);
    }

    [Fact]
    public async Task A_failed_definitions_update_into_a_new_working_folder_reports_the_failure()
    {
        // /bin/false stands for a freshclam that finds no network: it exits non-zero.
        var provisioning = new ClamdProvisioning(true, "/usr/sbin/clamd", "/bin/false", false,
            Path.Combine(_dir.Path, "db"), Path.Combine(_dir.Path, "work"), "127.0.0.1", ClamdFixture.FreeLoopbackPort());
        using var supervisor = new ClamdSupervisor(provisioning, 1024 * 1024, NullServiceLog.Instance);

        Assert.False(await supervisor.UpdateDefinitionsAsync(CancellationToken.None));
        Assert.StartsWith("definitions download failed", supervisor.StatusDetail);
    }

    private static async Task WaitReachableAsync(ClamAvScanEngine engine)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!(await engine.CheckHealthAsync(CancellationToken.None)).IsAvailable)
        {
            Assert.True(DateTime.UtcNow < deadline, "clamd did not become reachable");
            await Task.Delay(200);
        }
    }

    // The clamd processes started with this test's working folder on their command line.
    private IEnumerable<Process> OurClamd() =>
        Process.GetProcessesByName("clamd").Where(p =>
        {
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(_dir.Path); }
            catch { return false; }
        }).ToArray();
}
