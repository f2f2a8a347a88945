/*
 * Exercises the insight, notification, remediation, mail, channel, driver, network and cloud jobs
 * through the shared started service, with each test opening its own client and asserting on the
 * typed response records. Tests that change shared state, such as the notification rule and the
 * prevention rules and switch, put it back in a finally block so later tests in the same
 * collection see the defaults. Ids written to histories get a fresh Guid, so an assertion finds
 * this run's entry among those left by other tests. Expectations that depend on the platform are
 * asserted only when not on Windows, where the driver, WMI and IP Helper are absent.
 */
using LanteLin.Contracts;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>
/// The insight and advanced-protection jobs through the started service. Off Windows the kernel
/// driver, WMI and IP Helper are absent: those jobs answer their unavailable/empty state.
/// </summary>
[Collection(ServiceStartCollection.Name)]
public sealed class InsightJobTests(ServiceStartFixture service)
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Builds an id such as the prefix, a colon and 32 hex digits, because Guid format "N" has no
    /// hyphens. Ids left in the histories by earlier runs or by other tests in the same service
    /// therefore never match this test's assertions.
    /// </summary>
    private static string UniqueId(string prefix) => prefix + ":" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task J25_ClamAv_status_reports_disabled_and_an_update_is_refused_without_the_runtime()
    {
        // The shared service runs with default settings, which leave ClamAV off.
        await using var client = service.CreateClient();

        var status = (await client.GetClamAvStatusAsync(Ct)).Status;
        // WaitAsync bounds the update call to 10 s. A refusal that never arrives then fails the
        // test with a TimeoutException instead of hanging the run.
        var update = await client.UpdateClamAvDefinitionsAsync(Ct).WaitAsync(TimeSpan.FromSeconds(10));

        // ClamAV is off in default settings, so no clamd supervisor runs and freshclam is never started.
        Assert.False(status.Enabled);
        Assert.Equal("Disabled", status.Phase);
        Assert.False(update.Started);
    }

    [Fact]
    public async Task J32_Action_center_filters_by_notification_rule_and_records_dismiss_and_snooze()
    {
        await using var client = service.CreateClient();
        // The current minimum severity is read first so the finally block can restore it, because
        // every test in the collection shares this service and its notification rule.
        var original = (await client.GetNotificationRulesAsync(Ct)).Rules.MinSeverity;
        try
        {
            // Setting Critical returns the stored rule, which must echo Critical. The action
            // centre must then hold only Critical items, and an empty item list also passes
            // Assert.All.
            Assert.Equal("Critical", (await client.SetNotificationRulesAsync("Critical", Ct)).Rules.MinSeverity);
            var center = (await client.GetActionCenterAsync(Ct)).ActionCenter;
            Assert.All(center.Items, i => Assert.Equal("Critical", i.Severity));
        }
        finally
        {
            await client.SetNotificationRulesAsync(original, Ct);
        }

        // Dismiss and snooze are checked after the rule has been restored, outside the try block.
        // Their history entries are found by the unique ids within the 50 items the history read
        // asks for.
        string dismissed = UniqueId("test-dismiss"), snoozed = UniqueId("test-snooze");
        Assert.True((await client.DismissActionAsync(dismissed, Ct)).Success);
        // Only the recorded Snoozed event is checked, not when the snooze of 2 ends.
        Assert.True((await client.SnoozeActionAsync(snoozed, 2, Ct)).Success);
        var history = (await client.GetActionHistoryAsync(50, Ct)).Items;
        Assert.Contains(history, h => h.ActionId == dismissed && h.Event == "Dismissed");
        Assert.Contains(history, h => h.ActionId == snoozed && h.Event == "Snoozed");
    }

    [Fact]
    public async Task J33_Remediation_center_lists_open_items_and_records_complete_and_ignore()
    {
        await using var client = service.CreateClient();
        string completed = UniqueId("test-complete"), ignored = UniqueId("test-ignore");

        // The snapshot taken before the changes serves only to check that OpenCount agrees with
        // the length of the Open list. The snapshot taken afterwards is searched for the completed
        // id.
        var before = (await client.GetRemediationCenterAsync(Ct)).Remediation;
        Assert.True((await client.CompleteRemediationAsync(completed, Ct)).Success);
        // An ignored item is verified through its Ignored event in the action history, not through
        // the remediation snapshot.
        Assert.True((await client.IgnoreRemediationAsync(ignored, Ct)).Success);
        var after = (await client.GetRemediationCenterAsync(Ct)).Remediation;

        Assert.Equal(before.Open.Count, before.OpenCount);
        // An id no source reports is still recorded as completed, under "(unknown)".
        Assert.Contains(after.Completed, i => i.Id == completed && i.Source == "(unknown)" && i.Status == "Completed");
        var history = (await client.GetActionHistoryAsync(50, Ct)).Items;
        Assert.Contains(history, h => h.ActionId == ignored && h.Event == "Ignored");
    }

    [Fact]
    public async Task J35_Security_timeline_shows_an_action_centre_event_under_its_category()
    {
        await using var client = service.CreateClient();
        var id = UniqueId("test-timeline");
        // The dismissal is expected to appear in the timeline under the Action category, titled
        // Dismissed, with the dismissed id as its source event id.
        await client.DismissActionAsync(id, Ct);

        // The timeline is filtered to the "Action" category, with the second filter left null and
        // at most 50 events. Every returned event must carry that category.
        var timeline = await client.GetSecurityTimelineAsync("Action", null, 50, Ct);

        Assert.All(timeline.Events, e => Assert.Equal("Action", e.Category));
        Assert.Contains(timeline.Events, e => e.SourceEventId == id && e.Title == "Dismissed");
    }

    [Fact]
    public async Task J36_Threat_dashboard_counts_quarantine_detections_and_open_remediations()
    {
        await using var client = service.CreateClient();

        // TotalDetections must equal the number of items in the quarantine list, and
        // OpenRemediations must equal the open count from the remediation centre. All three values
        // are read back to back.
        var dashboard = (await client.GetThreatDashboardAsync(Ct)).Dashboard;
        var quarantined = (await client.ListQuarantineAsync(Ct)).Items.Count;
        var open = (await client.GetRemediationCenterAsync(Ct)).Remediation.OpenCount;

        Assert.Equal(quarantined, dashboard.TotalDetections);
        Assert.Equal(open, dashboard.OpenRemediations);
    }

    [Fact]
    public async Task J37_Operations_overview_gathers_posture_dashboard_and_remediation()
    {
        await using var client = service.CreateClient();

        // The overview is compared field by field with the posture score and the dashboard figures
        // fetched right after it.
        var overview = (await client.GetOperationsOverviewAsync(Ct)).Overview;
        var posture = (await client.GetSecurityPostureAsync(Ct)).Posture;
        var dashboard = (await client.GetThreatDashboardAsync(Ct)).Dashboard;

        Assert.Equal(posture.Score, overview.PostureScore);
        Assert.Equal(dashboard.TotalDetections, overview.Detections);
        Assert.Equal(dashboard.OpenRemediations, overview.OpenRemediations);
    }

    [Fact]
    public async Task J41_Scan_email_flags_an_infected_attachment_and_records_the_mail()
    {
        await using var client = service.CreateClient();
        // The message goes into a uniquely named folder under the fixture root, and the finally
        // block deletes that folder whatever the outcome.
        var dir = Directory.CreateDirectory(Path.Combine(service.Root, "mail-" + Guid.NewGuid().ToString("N"))).FullName;
        // A unique subject lets the mail-history assertion pick out this message among entries
        // left by other runs.
        var subject = "Invoice " + Guid.NewGuid().ToString("N");
        // The message is a multipart/mixed message with boundary b1, one text/plain part and one
        // base64 attachment named invoice_threat.pdf, and all its lines end in CRLF.
        var eml = Path.Combine(dir, "message.eml");
        // The service writes each attachment to a temp file named after it; the fake engine flags "_threat".
        await File.WriteAllTextAsync(eml,
            "From: billing@example.com\r\nTo: you@example.com\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
            "--b1\r\nContent-Type: text/plain\r\n\r\nPlease see the attached invoice.\r\n" +
            "--b1\r\nContent-Type: application/octet-stream; name=\"invoice_threat.pdf\"\r\n" +
            "Content-Disposition: attachment; filename=\"invoice_threat.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
            "JVBERi0xLjQK\r\n--b1--\r\n");
        try
        {
            // ScanEmailAsync takes the path of the .eml file. The mail history is read straight
            // afterwards, so the entry recorded for this scan should already be there.
            var result = (await client.ScanEmailAsync(new ScanEmailRequest(eml), Ct)).Result;
            var history = (await client.GetMailHistoryAsync(Ct)).Entries;

            // One flagged attachment makes the whole message Malicious, and its history entry
            // counts exactly one malicious attachment.
            Assert.Equal(EmailThreatLevel.Malicious, result.Level);
            var attachment = Assert.Single(result.Attachments);
            Assert.Equal("Fake.Test.Threat", attachment.ThreatName);
            Assert.Contains(history, h => h.Subject == subject && h.MaliciousAttachments == 1);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task J42_Channel_file_and_link_checks_are_recorded_in_the_channel_history()
    {
        await using var client = service.CreateClient();
        // The file name carries _threat and a Guid. The File entry in the channel history, matched
        // by file name, therefore belongs to this run.
        var dir = Directory.CreateDirectory(Path.Combine(service.Root, "chan-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(dir, "photo_threat_" + Guid.NewGuid().ToString("N") + ".jpg");
        await File.WriteAllTextAsync(file, "received over a messenger");
        // The unique path segment makes the Link history entry this run's. The link check must
        // answer Block for this URL.
        var url = "http://203.0.113.9/" + Guid.NewGuid().ToString("N") + "/login.exe";
        try
        {
            // Both checks go through the WhatsApp channel, whose status and history are then read.
            // The history records the file by its name only, not by its full path.
            var scanned = (await client.ScanChannelFileAsync(new ScanChannelFileRequest(CommChannel.WhatsApp, file), Ct)).Result;
            var link = (await client.CheckChannelLinkAsync(new CheckChannelLinkRequest(CommChannel.WhatsApp, url), Ct)).Result;
            var status = await client.GetChannelStatusAsync(CommChannel.WhatsApp, Ct);
            var history = (await client.GetChannelHistoryAsync(CommChannel.WhatsApp, Ct)).Entries;

            Assert.Equal(EmailThreatLevel.Malicious, scanned.Level);
            Assert.Equal("Block", link.Action);
            Assert.NotEmpty(status.Platforms);
            Assert.Contains(history, h => h.Kind == "File" && h.Target == Path.GetFileName(file));
            Assert.Contains(history, h => h.Kind == "Link" && h.Target == url);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task J43_Exploit_protection_and_behaviour_monitor_answer_their_unavailable_state_off_Windows()
    {
        await using var client = service.CreateClient();

        // All five calls are made on every platform. Only the refusal of an unknown hardening
        // option is asserted everywhere; the other results are asserted only off Windows.
        var status = (await client.GetExploitProtectionStatusAsync(Ct)).Status;
        var alerts = (await client.GetBehaviorAlertsAsync(Ct)).Alerts;
        // Asking to switch the monitor on returns the resulting state. Off Windows that state must
        // stay disabled.
        var monitor = await client.SetBehaviorMonitorAsync(true, Ct);
        var options = (await client.GetExploitHardeningOptionsAsync(Ct)).Options;
        var apply = await client.ApplyExploitHardeningAsync("no-such-option", Ct);

        Assert.False(apply.Success);
        if (!OperatingSystem.IsWindows())
        {
            // No WMI process trace and no mitigation policy to read: the monitor stays off.
            Assert.Empty(status.SystemMitigations);
            Assert.Empty(alerts);
            Assert.False(monitor.Enabled);
            Assert.Empty(options);
        }
    }

    [Fact]
    public async Task J44_Boot_time_status_is_recorded_as_this_boot_session()
    {
        await using var client = service.CreateClient();

        // On any platform, the current boot status's session id must appear in the recorded
        // session history. Off Windows the driver is absent and the status is marked degraded.
        var status = (await client.GetBootTimeStatusAsync(Ct)).Status;
        var sessions = (await client.GetBootSessionHistoryAsync(Ct)).Sessions;

        Assert.Contains(sessions, s => s.BootSessionId == status.BootSessionId);
        if (!OperatingSystem.IsWindows())
        {
            Assert.False(status.DriverAvailable);
            Assert.True(status.Degraded);
        }
    }

    [Fact]
    public async Task J45_Driver_status_and_kernel_evidence_answer_without_the_driver()
    {
        await using var client = service.CreateClient();

        // The command is sent through SendAsync with a serialized request. The returned envelope's
        // Success flag, and its Error as the failure message, are checked before PayloadJson is
        // deserialized into a response that must list exactly one driver.
        var sent = await client.SendAsync(IpcCommand.GetDriverStatus, IpcJson.Serialize(new GetDriverStatusRequest()), null, Ct);
        var evidence = (await client.GetKernelEvidenceAsync(Ct)).Evidence;

        Assert.True(sent.Success, sent.Error);
        var driver = Assert.Single(IpcJson.Deserialize<GetDriverStatusResponse>(sent.PayloadJson)!.Drivers);
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(DriverRuntimeState.DriverAbsent, driver.RuntimeState);
            Assert.False(evidence.KernelComponentActive);
            Assert.Equal(0, evidence.TotalEvents);
        }
    }

    [Fact]
    public async Task J46_Detection_findings_answer_with_their_rules_loaded()
    {
        await using var client = service.CreateClient();
        // The rule count must be positive on every platform, which shows the detection rules
        // loaded even where the detector is inactive.
        var findings = await client.GetFindingsAsync(Ct);

        Assert.True(findings.Summary.RuleCount > 0);
        if (!OperatingSystem.IsWindows())
        {
            // The process/service cross-views and the kernel sources are Windows only.
            Assert.False(findings.Summary.Active);
            Assert.Empty(findings.Findings);
        }
    }

    [Fact]
    public async Task J47_Network_evidence_and_IDS_answer_without_the_driver()
    {
        await using var client = service.CreateClient();

        // 20 is passed as the snapshot-size argument. The IDS summary is read separately from the
        // evidence snapshot.
        var snapshot = (await client.GetNetworkEvidenceAsync(20, Ct)).Snapshot;
        var ids = await client.GetNetworkIdsFindingsAsync(Ct);

        // The IDS keeps its user-mode fallback source, so it stays active without the driver.
        Assert.True(ids.Summary.Active);
        Assert.True(ids.Summary.RuleCount > 0);
        if (!OperatingSystem.IsWindows())
        {
            // Neither the driver nor the IP Helper TCP table exists here.
            Assert.False(snapshot.Available);
            Assert.Empty(snapshot.Recent);
        }
    }

    [Fact]
    public async Task J48_Network_prevention_adds_lists_and_removes_a_block_rule_and_refuses_loopback()
    {
        await using var client = service.CreateClient();
        // Clearing all blocks and switching prevention off in the finally block undoes every add
        // and the enable, so later tests start with no rules. The RuleCount check after it
        // confirms the clear.
        try
        {
            var added = await client.AddBlockRuleAsync(
                new AddBlockRuleRequest("203.0.113.7", 443, "TCP", "Outbound", "IPv4", null, null, "insight test"), Ct);
            var loopback = await client.AddBlockRuleAsync(
                new AddBlockRuleRequest("127.0.0.1", 443, "TCP", "Outbound", "IPv4", null, null, "insight test"), Ct);
            Assert.True(added.Ok, added.Error);
            Assert.False(loopback.Ok);

            // Prevention is switched on before the rule list is read, and the added rule is
            // matched by the id the add call returned.
            Assert.True((await client.SetPreventionEnabledAsync(true, Ct)).Ok);
            var status = (await client.GetPreventionStatusAsync(Ct)).Status;
            Assert.True(status.Enabled);
            Assert.Contains(status.Rules, r => r.RuleId == added.Rule!.RuleId && r.RemoteAddress == "203.0.113.7");

            // Removing the rule by id must drop it from the next status read while prevention
            // stays on.
            Assert.True((await client.RemoveBlockRuleAsync(added.Rule!.RuleId, Ct)).Ok);
            Assert.DoesNotContain((await client.GetPreventionStatusAsync(Ct)).Status.Rules, r => r.RuleId == added.Rule.RuleId);
        }
        finally
        {
            await client.ClearAllBlocksAsync(Ct);
            await client.SetPreventionEnabledAsync(false, Ct);
        }
        Assert.Equal(0, (await client.GetPreventionStatusAsync(Ct)).Status.RuleCount);
    }

    [Fact]
    public async Task B7_Prevention_heartbeat_expires_a_block_rule_past_its_ttl()
    {
        await using var client = service.CreateClient();
        // The rule is added with a time-to-live argument of 1 and without enabling prevention.
        var added = await client.AddBlockRuleAsync(
            new AddBlockRuleRequest("203.0.113.8", 80, "TCP", "Outbound", "IPv4", 1, null, "insight ttl test"), Ct);
        Assert.True(added.Ok, added.Error);
        try
        {
            // The heartbeat timer ticks every 3 s; nothing else drops an expired rule.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while ((await client.GetPreventionStatusAsync(Ct)).Status.Rules.Any(r => r.RuleId == added.Rule!.RuleId))
            {
                Assert.True(DateTime.UtcNow < deadline, "The expired rule was not dropped by the heartbeat.");
                await Task.Delay(500);
            }
        }
        finally
        {
            // Removal in the finally block covers a failed wait. After a successful expiry the
            // rule is already gone, and the removal result is not checked.
            await client.RemoveBlockRuleAsync(added.Rule!.RuleId, Ct);
        }
    }

    [Fact]
    public async Task J49_Cloud_reputation_is_off_by_default_and_answers_unknown_without_a_provider()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetCloudProtectionStatusAsync(Ct)).Status;
        // A well-formed 64-character hash is accepted even with no provider configured, and it
        // answers Unknown with no evidence. A malformed string is refused outright.
        var lookup = await client.CheckHashReputationAsync(new string('a', 64), Ct);
        var malformed = await client.CheckHashReputationAsync("not-a-hash", Ct);

        Assert.False(status.Enabled);
        Assert.False(status.ProviderConfigured);
        Assert.True(lookup.Accepted);
        Assert.Equal("Unknown", lookup.Reputation!.Verdict);
        Assert.False(lookup.Reputation.ProvidesEvidence);
        Assert.False(malformed.Accepted);
        Assert.Empty((await client.GetCloudReputationFindingsAsync(Ct)).Findings);
    }

    [Fact]
    public async Task J50_Dark_web_monitoring_is_off_by_default_and_a_breach_check_is_refused()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetDarkWebStatusAsync(Ct)).Status;
        // Consent is granted here, so the refusal comes from dark-web monitoring being off by
        // default, not from a lack of consent.
        var check = await client.CheckBreachAsync("someone@example.com", consentGranted: true, Ct);

        Assert.False(status.Enabled);
        Assert.False(check.Accepted);
        Assert.Empty(check.Exposures);
        Assert.Empty((await client.GetDarkWebFindingsAsync(Ct)).Findings);
    }
}
