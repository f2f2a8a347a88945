using LanteLin.Contracts;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>
/// The system jobs (J10-J12, J14, J16, J17, J19, J21, J22, J28, J29) through the started service.
/// Most read Windows facts: off Windows each answers its unavailable/empty result as a successful
/// response, which shows the job is joined up. Watchdog history (J13) is covered by ServiceStartTests.
/// </summary>
[Collection(ServiceStartCollection.Name)]
public sealed class SystemJobTests(ServiceStartFixture service)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Vulnerability_assessment_reports_provider_status_and_is_kept_as_the_last_report()
    {
        await using var client = service.CreateClient();

        var report = await client.RunVulnerabilityAssessmentAsync(None);
        var last = await client.GetLastVulnerabilityReportAsync(None);

        // Unreachable feeds (no internet here) lower a provider's state; the run still reports.
        Assert.Equal(
            new[] { "cisa-kev", "native-inventory", "nvd", "osquery", "osv", "windows-config" },
            report.Providers.Select(p => p.Provider).Order());
        Assert.Equal(report.GeneratedAtUtc, last.GeneratedAtUtc);
        if (!OperatingSystem.IsWindows())
            Assert.Equal("Error", report.Providers.Single(p => p.Provider == "windows-config").State);
    }

    [Fact]
    public async Task Startup_protection_scans_accepts_and_resets_its_baseline_with_an_audit()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetStartupProtectionStatusAsync(None)).Status;
        var rescanned = (await client.RescanStartupAsync(None)).Status;
        var accepted = (await client.AcceptStartupBaselineAsync(None)).Status;
        var reset = await client.ResetStartupBaselineAsync(None);
        var audit = (await client.GetStartupBaselineAuditAsync(10, None)).Records;
        var reputation = await client.GetStartupReputationAsync(true, None);

        // Monitoring is off by default in settings, so only on-demand scans run.
        Assert.False(status.MonitoringActive);
        Assert.Equal("Compared", rescanned.BaselineState);
        Assert.Empty(accepted.Changes);
        Assert.True(reset.Success);
        Assert.Equal(new[] { "Reset", "Accepted" }, audit.Take(2).Select(r => r.Action));
        Assert.Equal(rescanned.TotalEntries, reputation.Entries.Count);
    }

    [Fact]
    public async Task Tamper_protection_compares_its_baseline_and_self_defence_hardening_is_audited()
    {
        await using var client = service.CreateClient();

        await client.GetTamperStatusAsync(None);
        var tamper = (await client.RescanTamperAsync(None)).Status;
        var applied = await client.ApplySelfDefenseHardeningAsync(None);
        var relaxed = await client.RelaxSelfDefenseHardeningAsync(None);
        var hardening = await client.GetSelfDefenseHardeningStatusAsync(10, None);

        Assert.Equal("Compared", tamper.BaselineState);
        Assert.True(tamper.PresentAssets > 0);
        Assert.Equal(2, hardening.Targets.Count);
        var targets = applied.Targets.Select(t => t.Target).ToArray();
        Assert.Equal(targets, relaxed.Targets.Select(t => t.Target));
        // Each target is audited straight after it is processed, newest first.
        var newestFirst = Enumerable.Reverse(targets).ToArray();
        Assert.Equal(newestFirst.Concat(newestFirst), hardening.RecentAudit.Take(4).Select(a => a.Target));
        Assert.Equal(new[] { "Relax", "Relax", "Apply", "Apply" }, hardening.RecentAudit.Take(4).Select(a => a.Action));
        // ACLs are Windows-only: elsewhere every target fails and nothing is hardened.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal("Failed", applied.Overall);
            Assert.All(hardening.Targets, t => Assert.False(t.Hardened));
        }
    }

    [Fact]
    public async Task Wifi_status_and_rescan_answer()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetWifiStatusAsync(None)).Status;
        var rescanned = (await client.RescanWifiAsync(None)).Status;

        Assert.NotNull(rescanned.LastScanUtc);
        if (!OperatingSystem.IsWindows())
        {
            // No wlanapi: the unavailable answer, and no monitor since settings leave it off.
            Assert.Equal("Unavailable", status.Status);
            Assert.Equal("Unavailable", rescanned.Status);
            Assert.Equal("Unknown", rescanned.MonitoringState);
        }
    }

    [Fact]
    public async Task Firewall_status_rules_audit_and_remediation_answer()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetFirewallStatusAsync(None)).Status;
        var refreshed = (await client.RefreshFirewallStatusAsync(None)).Status;
        var rules = (await client.GetFirewallRulesAsync(new GetFirewallRulesRequest(), None)).RuleSet;
        var remediation = await client.ApplyFirewallRemediationAsync(new FirewallRemediationRequestDto("EnableProfile", "Public"), None);
        var audit = (await client.GetFirewallAuditAsync(10, None)).Records;

        Assert.Equal("EnableProfile", remediation.Action);
        Assert.Equal("Public", remediation.Profile);
        Assert.Equal("Remediation", audit[0].Kind);
        Assert.Equal(remediation.Message, audit[0].Description);
        if (!OperatingSystem.IsWindows())
        {
            // No firewall COM object: unavailable everywhere, and the remediation fails.
            Assert.Equal("Unavailable", status.ProviderStatus);
            Assert.Equal("Unavailable", refreshed.ProviderStatus);
            Assert.Equal("Unavailable", rules.ProviderStatus);
            Assert.Equal("Failed", remediation.Outcome);
        }
    }

    [Fact]
    public async Task Patch_status_and_rescan_report_their_providers()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetPatchStatusAsync(None)).Status;
        var rescanned = (await client.RescanPatchesAsync(None)).Status;

        Assert.Equal(new[] { "winget", "curated-baseline", "cve" }, rescanned.Providers.Select(p => p.Provider));
        Assert.True(rescanned.LastScanUtc >= status.LastScanUtc);
        if (!OperatingSystem.IsWindows())
            Assert.Equal("Unavailable", rescanned.Providers[0].Status);
    }

    [Fact]
    public async Task System_security_gives_system_info_posture_startup_programs_and_service_audit()
    {
        await using var client = service.CreateClient();

        var info = (await client.GetSystemInfoAsync(None)).Info;
        var posture = (await client.GetSecurityPostureAsync(None)).Posture;
        var programs = await client.GetStartupProgramsAsync(None);
        var services = await client.GetServiceAuditAsync(None);

        // Cores and memory come from .NET on every OS.
        Assert.Equal(Environment.ProcessorCount, info.LogicalCores);
        Assert.True(info.RamTotalMb > 0);
        Assert.Contains(posture.Items, i => i.Area == "Real-time protection");
        Assert.InRange(posture.Score, 0, 100);
        if (!OperatingSystem.IsWindows())
        {
            Assert.Empty(programs.Programs);
            Assert.Empty(services.Services);
        }
    }

    [Fact]
    public async Task Device_health_reports_the_real_disks()
    {
        await using var client = service.CreateClient();
        var health = (await client.GetDeviceHealthAsync(None)).Health;

        var fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray();
        Assert.Equal(fixedDrives.Length, health.Disks.Count);
        Assert.InRange(health.Performance.SystemDriveFreePercent, 0, 100);
        Assert.InRange(health.Score, 0, 100);
    }

    [Fact]
    public async Task Usb_policy_is_stored_and_audited()
    {
        await using var client = service.CreateClient();
        var before = (await client.GetUsbPolicyAsync(None)).Policy;
        try
        {
            await client.GetUsbInventoryAsync(None);
            var set = await client.SetUsbPolicyAsync(new UsbPolicyDto("Block", !before.ScanOnInsert), None);
            var read = (await client.GetUsbPolicyAsync(None)).Policy;
            var audit = (await client.GetUsbAuditAsync(5, None)).Items;

            Assert.Equal(set.Policy, read);
            Assert.Equal("Block", read.Mode);
            Assert.Equal(!before.ScanOnInsert, read.ScanOnInsert);
            Assert.Equal("PolicyChanged", audit[0].Action);
            Assert.Equal($"Mode=Block, ScanOnInsert={read.ScanOnInsert}", audit[0].Detail);
        }
        finally
        {
            await client.SetUsbPolicyAsync(before, None);
        }
    }

    [Fact]
    public async Task Application_inventory_lists_accepts_and_resets_its_baseline()
    {
        await using var client = service.CreateClient();

        var inventory = await client.GetSoftwareInventoryAsync(None);
        var accepted = await client.AcceptSoftwareBaselineAsync(None);
        var reset = await client.ResetSoftwareBaselineAsync(None);
        var changes = await client.GetSoftwareChangesAsync(10, None);

        Assert.True(accepted.Success);
        Assert.True(reset.Success);
        // After a reset the next read re-establishes the baseline from the current inventory.
        Assert.Equal("Established", changes.BaselineState);
        Assert.Equal(new[] { "Established", "Reset", "Accepted" }, changes.Audit.Take(3).Select(a => a.Change));
        if (!OperatingSystem.IsWindows())
            Assert.Empty(inventory.Items);
    }

    [Fact]
    public async Task Security_baseline_scores_its_checks()
    {
        await using var client = service.CreateClient();
        var baseline = (await client.GetSecurityBaselineAsync(None)).Baseline;

        Assert.Equal(baseline.Checks.Count,
            baseline.PassCount + baseline.WarnCount + baseline.FailCount + baseline.UnknownCount);
        Assert.InRange(baseline.Score, 0, 100);
        // The firewall check reads the firewall provider: unreadable off Windows.
        var firewall = Assert.Single(baseline.Checks, c => c.Id == "firewall");
        if (!OperatingSystem.IsWindows())
            Assert.Equal("Unknown", firewall.Result);
    }
}
