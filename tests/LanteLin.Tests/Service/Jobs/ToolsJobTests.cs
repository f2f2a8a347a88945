using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanteLin.Contracts;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>
/// The tool jobs (web protection, data protection, backup, reports, utilities, privacy,
/// maintenance, scheduler) reached through the pipe client of the started service.
/// </summary>
[Collection(ServiceStartCollection.Name)]
public sealed class ToolsJobTests(ServiceStartFixture service) : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _work = Path.Combine(service.Root, "tools-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_work, recursive: true); } catch { }
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_work, name)).FullName;

    /// <summary>A phishing-looking link on a domain of its own: user-info trick, plain HTTP, bait words.</summary>
    private static (string Url, string Host) PhishingUrl()
    {
        var host = "lantelin-" + Guid.NewGuid().ToString("N")[..12] + ".com";
        return ($"http://paypal.com@{host}/account/verify-login", host);
    }

    [Fact]
    public async Task J15_web_protection_blocks_allowlists_records_overrides_and_tracks_the_extension()
    {
        await using var client = service.CreateClient();
        var (url, host) = PhishingUrl();

        var blocked = (await client.CheckUrlAsync(url, None)).Assessment;
        Assert.Equal("Block", blocked.RecommendedAction);
        Assert.Contains(blocked.Findings, f => f.Weight > 0);

        var added = await client.AddWebAllowlistAsync(host, None);
        Assert.True(added.Success, added.Error);
        Assert.Contains(host, (await client.GetWebAllowlistAsync(None)).Allowlist.Domains);
        var allowed = (await client.CheckUrlAsync(url, None)).Assessment;
        Assert.Equal("Allow", allowed.RecommendedAction);
        Assert.Contains(allowed.Findings, f => f.Code == "allowlisted-domain");
        var removed = await client.RemoveWebAllowlistAsync(host, None);
        Assert.True(removed.Success);
        Assert.DoesNotContain(host, removed.Allowlist.Domains);

        Assert.True((await client.RecordWebOverrideAsync(url, "High", None)).Success);
        var history = (await client.GetWebProtectionHistoryAsync(500, None)).Items.Where(i => i.Host == host).ToList();
        Assert.Contains(history, i => i.Action == "Blocked");
        Assert.Contains(history, i => i.Action == "AllowlistOverride");
        Assert.Contains(history, i => i.Action == "Overridden" && i.RiskLevel == "High");

        Assert.True((await client.ExtensionHeartbeatAsync(None)).Ok);
        var health = (await client.GetWebProtectionHealthAsync(None)).Health;
        Assert.Equal("Connected", health.State);
        Assert.NotNull(health.LastContactUtc);
    }

    [Fact]
    public async Task P3_browser_bridge_answers_checkUrl_through_the_running_service()
    {
        var (url, _) = PhishingUrl();
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LanteLin.BrowserBridge.dll"));
        // The bridge finds the service's socket under its own temp folder.
        psi.Environment["TMPDIR"] = service.TempDir + Path.DirectorySeparatorChar;
        using var bridge = Process.Start(psi)!;

        var request = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "checkUrl", url }));
        var stdin = bridge.StandardInput.BaseStream;
        await stdin.WriteAsync(BitConverter.GetBytes(request.Length));
        await stdin.WriteAsync(request);
        await stdin.FlushAsync();
        var stdout = bridge.StandardOutput.BaseStream;
        var length = new byte[4];
        await stdout.ReadExactlyAsync(length);
        var body = new byte[BitConverter.ToInt32(length)];
        await stdout.ReadExactlyAsync(body);
        bridge.StandardInput.Close();
        await bridge.WaitForExitAsync();

        using var reply = JsonDocument.Parse(body);
        var root = reply.RootElement;
        Assert.True(root.GetProperty("ok").GetBoolean(), Encoding.UTF8.GetString(body));
        Assert.Equal("Block", root.GetProperty("recommendedAction").GetString());
        Assert.NotEqual(0, root.GetProperty("reasons").GetArrayLength());
        Assert.Equal(0, bridge.ExitCode);
    }

    [Fact]
    public async Task J18_data_protection_shreds_a_file_audits_it_and_finds_sensitive_and_personal_data()
    {
        await using var client = service.CreateClient();
        var folder = Folder("data");
        var victim = Path.Combine(folder, "old-draft.txt");
        await File.WriteAllTextAsync(victim, "to be shredded");
        await File.WriteAllTextAsync(Path.Combine(folder, "server.pem"), "-----BEGIN PRIVATE KEY-----");
        await File.WriteAllTextAsync(Path.Combine(folder, "contacts.csv"), "jane.doe@example.com,123-45-6789");

        var shred = await client.ShredFileAsync(victim, 2, None);
        Assert.Equal("Shredded", shred.Outcome);
        Assert.False(File.Exists(victim));
        Assert.Contains((await client.GetShredHistoryAsync(500, None)).Items, i => i.Path == victim && i.Outcome == "Shredded");

        var sensitive = await client.ScanSensitiveFilesAsync(folder, None);
        var key = Assert.Single(sensitive.Files);
        Assert.Equal("server.pem", Path.GetFileName(key.Path));

        var pii = await client.ScanPiiAsync(folder, None);
        Assert.Equal(1, pii.FilesWithPii);
        Assert.Equal(1, pii.Email);
        Assert.Equal(1, pii.Ssn);
    }

    [Fact]
    public async Task J20_backup_creates_lists_reports_health_and_restores()
    {
        await using var client = service.CreateClient();
        var source = Folder("documents");
        await File.WriteAllTextAsync(Path.Combine(source, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        await File.WriteAllTextAsync(Path.Combine(source, "sub", "b.txt"), "beta");
        // A second selected folder of the same name keeps its own files.
        var sameName = Folder(Path.Combine("other", "documents"));
        await File.WriteAllTextAsync(Path.Combine(sameName, "a.txt"), "other alpha");
        var destination = Folder("backups");

        var created = await client.CreateBackupAsync([source, sameName], destination, None);
        Assert.True(created.Success, created.Error);
        Assert.Equal(3, created.FileCount);
        var listed = Assert.Single((await client.ListBackupsAsync(destination, None)).Backups);
        Assert.Equal(created.BackupPath, listed.Path);
        Assert.NotNull(listed.CreatedUtc);
        Assert.Equal("Ready", (await client.GetBackupHealthAsync(destination, None)).Health.Readiness);

        var restoreTo = Folder("restored");
        var restored = await client.RestoreBackupAsync(created.BackupPath, restoreTo, None);
        Assert.True(restored.Success, restored.Error);
        Assert.Equal(3, restored.FileCount);
        Assert.Equal("beta", await File.ReadAllTextAsync(Path.Combine(restoreTo, "documents", "sub", "b.txt")));
        Assert.Equal("alpha", await File.ReadAllTextAsync(Path.Combine(restoreTo, "documents", "a.txt")));
        Assert.Equal("other alpha", await File.ReadAllTextAsync(Path.Combine(restoreTo, "documents (2)", "a.txt")));
    }

    [Fact]
    public async Task J23_reports_generate_record_history_and_keep_the_schedule()
    {
        await using var client = service.CreateClient();

        var report = await client.GenerateReportAsync(ReportKind.Security, ReportFormat.Html, None);
        Assert.EndsWith(".html", report.FileName);
        Assert.Contains(report.Report.Title, report.Content);
        Assert.NotEmpty(report.Report.Sections);
        Assert.Contains((await client.GetReportHistoryAsync(500, None)).Items, i => i.FilePath == report.FileName);

        var original = (await client.GetReportScheduleAsync(None)).Schedule;
        try
        {
            var wanted = new ReportScheduleDto(false, ScheduleFrequency.Monthly, ReportKind.Compliance, ReportFormat.Csv, 5);
            Assert.True((await client.SetReportScheduleAsync(wanted, None)).Success);
            Assert.Equal(wanted, (await client.GetReportScheduleAsync(None)).Schedule);
        }
        finally
        {
            await client.SetReportScheduleAsync(original, None);
        }
    }

    [Fact]
    public async Task J24_report_packs_save_generate_and_delete()
    {
        await using var client = service.CreateClient();
        var name = "Pack " + Guid.NewGuid().ToString("N")[..8];

        var saved = await client.SaveReportPackAsync(new ReportPackDto("", name, [ReportKind.Security, ReportKind.Privacy], ReportFormat.Text), None);
        Assert.True(saved.Success);
        Assert.False(string.IsNullOrEmpty(saved.Pack.Id));
        Assert.Contains((await client.GetReportPacksAsync(None)).Packs, p => p.Id == saved.Pack.Id && p.Name == name);

        var generated = await client.GenerateReportPackAsync(saved.Pack.Id, None);
        Assert.True(string.IsNullOrEmpty(generated.Error), generated.Error);
        Assert.Contains(name, generated.Content);
        Assert.Contains("=== Security ===", generated.Content);
        Assert.Contains("=== Privacy ===", generated.Content);

        Assert.True((await client.DeleteReportPackAsync(saved.Pack.Id, None)).Success);
        Assert.DoesNotContain((await client.GetReportPacksAsync(None)).Packs, p => p.Id == saved.Pack.Id);
        Assert.False(string.IsNullOrEmpty((await client.GenerateReportPackAsync(saved.Pack.Id, None)).Error));
    }

    [Fact]
    public async Task J27_security_utilities_hash_verify_and_inspect()
    {
        await using var client = service.CreateClient();
        var folder = Folder("utilities");
        var file = Path.Combine(folder, "tool.bin");
        await File.WriteAllTextAsync(file, "hash me");
        var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hash me")));

        var hash = await client.HashFileAsync(file, sha256.ToLowerInvariant(), None);
        Assert.Null(hash.Error);
        Assert.Equal(sha256, hash.Sha256, ignoreCase: true);
        Assert.True(hash.Match);

        var signature = await client.VerifyFileSignatureAsync(file, None);
        Assert.False(signature.Valid);
        if (!OperatingSystem.IsWindows())
            Assert.NotNull(signature.Error); // Authenticode is a Windows API.

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=LanteLin Test Cert", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var certFile = Path.Combine(folder, "test.cer");
        await File.WriteAllBytesAsync(certFile, cert.Export(X509ContentType.Cert));

        var inspected = await client.InspectCertificateAsync(certFile, None);
        Assert.Null(inspected.Error);
        Assert.Equal("CN=LanteLin Test Cert", inspected.Subject);
        Assert.Equal(cert.Thumbprint, inspected.Thumbprint);
        Assert.False(inspected.Expired);
        Assert.NotEqual("Valid", inspected.ChainStatus); // a self-signed certificate is not trusted
    }

    [Fact]
    public async Task J30_browser_privacy_audits_scores_and_cleans_a_profile()
    {
        await using var client = service.CreateClient();
        // The service's own home: Chrome's default profile on Linux.
        var chrome = Path.Combine(service.HomeDir, ".config", "google-chrome");
        var profile = Directory.CreateDirectory(Path.Combine(chrome, "Default")).FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(profile, "Preferences"),
                """{"safebrowsing":{"enabled":false},"profile":{"block_third_party_cookies":true}}""");
            var cached = Path.Combine(Directory.CreateDirectory(Path.Combine(profile, "Cache")).FullName, "data_1");
            await File.WriteAllTextAsync(cached, "cached bytes");

            var audit = (await client.GetBrowserPrivacyAsync(None)).Browsers.Single(b => b.Browser == "Chrome");
            Assert.True(audit.ProfileFound);
            Assert.Equal("Disabled", audit.SafeBrowsing);
            Assert.Equal("Blocked", audit.ThirdPartyCookies);
            var score = (await client.GetPrivacyScoreAsync(None)).Score;
            Assert.InRange(score.Score, 0, 99);
            Assert.NotEmpty(score.Notes);

            var cleaned = await client.CleanBrowserDataAsync(new CleanBrowserDataRequest("Chrome", true, true, false, false, false), None);
            Assert.True(cleaned.Success, cleaned.Error);
            Assert.Equal(["Cache"], cleaned.Cleared);
            Assert.False(File.Exists(cached));
            Assert.True(File.Exists(Path.Combine(profile, "Preferences")));
        }
        finally
        {
            try { Directory.Delete(chrome, recursive: true); } catch { }
        }
    }

    [Fact]
    public async Task J31_maintenance_measures_and_cleans_the_service_temp_folder_and_finds_large_and_duplicate_files()
    {
        await using var client = service.CreateClient();
        var folder = Folder("maintenance");
        await File.WriteAllTextAsync(Path.Combine(folder, "big.dat"), new string('x', 5000));
        await File.WriteAllTextAsync(Path.Combine(folder, "copy1.txt"), "same content");
        await File.WriteAllTextAsync(Path.Combine(folder, "copy2.txt"), "same content");

        var large = await client.FindLargeFilesAsync(folder, 2, None);
        Assert.Equal(2, large.Files.Count);
        Assert.Equal(("big.dat", 5000L), (Path.GetFileName(large.Files[0].Path), large.Files[0].SizeBytes));
        var group = Assert.Single((await client.FindDuplicateFilesAsync(folder, None)).Groups);
        Assert.Equal(["copy1.txt", "copy2.txt"], group.Paths.Select(Path.GetFileName).Order());

        // The service's temp folder is the fixture's own.
        var junk = Path.Combine(service.TempDir, "junk-" + Guid.NewGuid().ToString("N") + ".tmp");
        await File.WriteAllTextAsync(junk, new string('j', 1000));
        var measured = await client.MeasureTempCleanupAsync(None);
        Assert.Contains(measured.Locations, l => Path.TrimEndingDirectorySeparator(l) == service.TempDir);
        Assert.True(measured.BytesReclaimable >= 1000);
        Assert.True((await client.GetMaintenanceSummaryAsync(None)).TempFileCount >= 1);

        var cleaned = await client.CleanTempFilesAsync(None);
        Assert.True(cleaned.Success, cleaned.Error);
        Assert.False(File.Exists(junk));
        Assert.True(cleaned.BytesFreed >= 1000);
        // The service's own control socket lives in that folder too; the service still answers.
        Assert.True(File.Exists(service.PipePath));
        await client.GetMaintenanceSummaryAsync(None);
    }

    [Fact]
    public async Task J38_scheduler_saves_runs_a_report_task_that_writes_its_report_and_deletes_it()
    {
        await using var client = service.CreateClient();
        var reportsDir = Regex.Match(service.Output, @"export dir (.+)\)").Groups[1].Value;
        Assert.False(string.IsNullOrEmpty(reportsDir), service.Output);
        var started = DateTime.UtcNow.AddSeconds(-1);

        var task = new ScheduledTaskDto("", "Weekly privacy report", ScheduledTaskType.Protection, "Privacy",
            ScheduleFrequency.Weekly, 23, false, null, "", null, false);
        var saved = await client.SaveScheduledTaskAsync(task, None);
        Assert.True(saved.Success, saved.Error);
        var id = saved.Task!.Id;
        try
        {
            Assert.Contains((await client.GetScheduledTasksAsync(None)).Tasks, t => t.Id == id);

            var run = await client.RunScheduledTaskNowAsync(id, None);
            Assert.True(run.Success, run.Error);
            var written = Directory.EnumerateFiles(reportsDir, "LanteLin-Privacy-*.html")
                .Where(f => File.GetLastWriteTimeUtc(f) >= started).ToList();
            Assert.NotEmpty(written);
            written.ForEach(File.Delete);
            Assert.Equal("Success", (await client.GetScheduledTasksAsync(None)).Tasks.Single(t => t.Id == id).LastStatus);

            // The read-only scan schedule mirror is not the scheduler's to edit.
            var mirror = (await client.GetScheduledTasksAsync(None)).Tasks.First();
            Assert.False((await client.SaveScheduledTaskAsync(mirror, None)).Success);
        }
        finally
        {
            Assert.True((await client.DeleteScheduledTaskAsync(id, None)).Success);
        }
        Assert.DoesNotContain((await client.GetScheduledTasksAsync(None)).Tasks, t => t.Id == id);
    }
}
