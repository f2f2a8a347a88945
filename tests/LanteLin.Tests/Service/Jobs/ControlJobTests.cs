/*
 * Drives the service's control commands through the named-pipe client of one started service that
 * the whole test collection shares. Most tests make every call first and assert afterwards. Where
 * the remote licence or update servers would be needed, they expect refusals and unchanged state.
 * Tests that change shared state put it back before they end: the settings file, the authorization
 * password, an exclusion rule, a schedule and the configuration. They do this in finally blocks
 * where they have one, so other tests start from the defaults.
 */
using System.Text.Json;
using LanteLin.Contracts;
using LanteLin.Core.Authorization;
using LanteLin.Ipc.Client;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>
/// Licence, self-update, settings, service control, password protection, diagnostics and
/// configuration management, each reached through the pipe client of the started service.
/// </summary>
[Collection(ServiceStartCollection.Name)]
public sealed class ControlJobTests(ServiceStartFixture service)
{
    /// <summary>
    /// Shorthand for the many calls below that don't cancel.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>The per-user files the service writes in console mode (ApplicationData = ~/.config).</summary>
    private string UserDataFile(string name) => Path.Combine(service.HomeDir, ".config", "LanteLin", name);

    [Fact]
    public async Task J05_licence_and_activation_refuse_what_cannot_be_verified()
    {
        await using var client = service.CreateClient();

        var info = (await client.GetLicenseInfoAsync(None)).Info;
        var status = (await client.GetActivationStatusAsync(None)).Status;
        var request = await client.GenerateOfflineActivationRequestAsync(None);
        var imported = await client.ImportActivationCertificateAsync("not a certificate", None);
        var online = await client.ActivateOnlineAsync("ABCD-EFGH-IJKL-MNOP", "test-device", None);
        var notice = await client.AcknowledgeTrialNoticeAsync(None);

        Assert.NotEqual(LicenseStatus.Active, info.Status);
        Assert.False(status.IsActivated);
        // Building an offline request needs no server, so it succeeds and carries the installation
        // id.
        Assert.True(request.Ok, request.Error);
        Assert.Contains(status.InstallationId, request.RequestFileContent);
        Assert.False(imported.Ok);
        Assert.StartsWith("The certificate was rejected", imported.Error);
        // The activation server can't be reached here: a refusal, and nothing is activated.
        Assert.False(online.Ok);
        Assert.False(online.Status.IsActivated);
        // No installed-product marker off Windows, so no trial runs.
        Assert.False(notice.Ok);
        // Read again after every attempt, to show that no call left the installation activated.
        Assert.False((await client.GetActivationStatusAsync(None)).Status.IsActivated);
    }

    [Fact]
    public async Task J06_update_check_fails_cleanly_and_the_channel_is_kept()
    {
        await using var client = service.CreateClient();
        // Kept so the channel and auto-check flag can be put back at the end.
        var before = (await client.GetUpdateStatusAsync(None)).Status;

        var checkedStatus = (await client.CheckForUpdatesAsync(None)).Status;
        // The second argument is the auto-check flag, as the restore call below shows.
        var changed = (await client.SetUpdateChannelAsync("beta", false, None)).Status;
        // The channel is persisted in the background.
        var persisted = await SettingsFileMatchesAsync(text => text.Contains("\"beta\""));
        await client.ReportUserActivityAsync(1_000, None);
        var after = (await client.GetUpdateStatusAsync(None)).Status;
        // Restores the channel, then waits for the background write of the restored value before
        // deleting the file, so the deletion comes last.
        await client.SetUpdateChannelAsync(before.Channel, before.AutoCheck, None);
        await SettingsFileMatchesAsync(text => !text.Contains("\"beta\""));
        DeleteSettingsFile();

        Assert.Equal("1.0.0", before.CurrentVersion);
        Assert.Equal("stable", before.Channel);
        // The update server can't be reached here: the earlier state stays and no release is offered.
        Assert.Equal(before.State, checkedStatus.State);
        Assert.Null(checkedStatus.ReleaseId);
        Assert.Equal(("beta", false), (changed.Channel, changed.AutoCheck));
        Assert.True(persisted);
        Assert.Equal(("beta", false), (after.Channel, after.AutoCheck));
    }

    [Fact]
    public async Task J08_saved_settings_apply_live_and_reset_export_import_round_trip()
    {
        await using var client = service.CreateClient();
        // A unique folder per run, so scans in this test see only the file created here.
        var folder = Path.Combine(service.Root, "settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var threat = Path.Combine(folder, "kept_threat.txt");
        // The test expects the fake engine to flag this file.
        await File.WriteAllTextAsync(threat, "flagged by the dev-only fake engine");
        try
        {
            var current = (await client.GetSettingsAsync(None)).Settings;
            // Only AutoQuarantine changes; the record copy keeps every other current setting.
            var saved = await client.SaveSettingsAsync(new SaveSettingsRequest(current with { AutoQuarantine = false }), None);
            // Applied live: a detection is no longer moved to quarantine.
            var scan = await ScanAsync(client, folder);
            var exported = await client.ExportSettingsAsync(None);
            // Reset brings AutoQuarantine back to true, which shows the imported false below
            // really comes from the exported JSON.
            var reset = await client.ResetSettingsAsync(None);
            var imported = await client.ImportSettingsAsync(new ImportSettingsRequest(exported.Json), None);
            var afterImport = (await client.GetSettingsAsync(None)).Settings;
            // Reset once more so the service runs on defaults again; the finally block also
            // deletes the settings file.
            await client.ResetSettingsAsync(None);

            Assert.True(saved.Success, saved.Error);
            Assert.Equal(1, scan.ThreatsFound);
            Assert.True(File.Exists(threat), service.Output);
            Assert.False(exported.Settings.AutoQuarantine);
            Assert.True(reset.Settings!.AutoQuarantine);
            Assert.True(imported.Success, imported.Error);
            Assert.False(afterImport.AutoQuarantine);
        }
        finally
        {
            DeleteSettingsFile();
        }
    }

    [Fact]
    public async Task J09_service_control_answers_unavailable_without_a_service_manager()
    {
        await using var client = service.CreateClient();

        var status = (await client.GetServiceStatusAsync(None)).Status;
        var start = await client.StartServiceAsync(None);
        var stop = await client.StopServiceAsync(None);
        var restart = await client.RestartServiceAsync(None);

        // Without a service manager, the status and every start, stop or restart attempt report
        // Unknown, and each action fails.
        Assert.Equal(ServiceStateDto.Unknown, status.State);
        Assert.All(new[] { start, stop, restart }, r =>
        {
            Assert.False(r.Success);
            Assert.Equal(ServiceStateDto.Unknown, r.Status.State);
        });
    }

    [Fact]
    public async Task J26_a_password_set_through_the_pipe_gates_protected_commands_until_authorized()
    {
        await using var client = service.CreateClient();
        var folder = Path.Combine(service.Root, "j26-excluded");
        // The two payloads differ only in their path, to show that a token authorizes one target
        // only.
        var payload = IpcJson.Serialize(new AddExclusionRequest(ExclusionKind.Path, folder, ExclusionReason.UserAccepted, "j26"));
        var otherPayload = IpcJson.Serialize(new AddExclusionRequest(ExclusionKind.Path, folder + "-other", ExclusionReason.UserAccepted, "j26"));

        // A weekly protection schedule, used later to check that retyping it doesn't escape
        // protection.
        var schedule = (await client.SaveScheduledTaskAsync(new ScheduledTaskDto("", "j26 protection", ScheduledTaskType.Protection,
            "Privacy", ScheduleFrequency.Weekly, 23, true, null, "", null, false), None)).Task!;

        // A weak password is refused, and only the second call configures protection.
        Assert.False((await client.ConfigureAuthorizationPasswordAsync("short", None)).Success);
        Assert.True((await client.ConfigureAuthorizationPasswordAsync("Correct-Horse-42", None)).Success);
        // Holds the id of the rule created under authorization, so the finally block can remove
        // it.
        string? ruleId = null;
        try
        {
            Assert.True((await client.GetAuthorizationStatusAsync(None)).Status.Configured);
            // Refused without a token, with a requirement to authorize.
            var refused = await client.SendAsync(IpcCommand.AddExclusion, payload, null, None);
            Assert.False(refused.Success);
            Assert.NotNull(refused.Required);
            Assert.False((await client.AuthorizeRequirementAsync(refused.Required!.RequirementId, "Wrong-Horse-00", None)).Authorized);
            var token = await client.AuthorizeRequirementAsync(refused.Required.RequirementId, "Correct-Horse-42", None);
            Assert.True(token.Authorized, token.Message);
            // The token is bound to its target.
            var elsewhere = await client.SendAsync(IpcCommand.AddExclusion, otherPayload, token.TokenId, None);
            // A token used for a different target fails without offering a new requirement.
            Assert.False(elsewhere.Success);
            Assert.Null(elsewhere.Required);
            // Disabling a protection schedule stays protected when the same save retypes it.
            var retyped = IpcJson.Serialize(new SaveScheduledTaskRequest(schedule with { Type = ScheduledTaskType.Scan, Enabled = false }));
            // Even when the saved task is typed as a scan, disabling the protection schedule still
            // raises a requirement.
            Assert.NotNull((await client.SendAsync(IpcCommand.SaveScheduledTask, retyped, null, None)).Required);

            // A new requirement and token are obtained for the real payload before it is accepted.
            var again = (await client.SendAsync(IpcCommand.AddExclusion, payload, null, None)).Required!;
            var second = await client.AuthorizeRequirementAsync(again.RequirementId, "Correct-Horse-42", None);
            var accepted = await client.SendAsync(IpcCommand.AddExclusion, payload, second.TokenId, None);
            Assert.True(accepted.Success, accepted.Error);
            ruleId = IpcJson.Deserialize<AddExclusionResponse>(accepted.PayloadJson!).Exclusion.Id;

            // Changing the password needs the current one, and removing it needs the new one.
            Assert.False((await client.ChangeAuthorizationPasswordAsync("Wrong-Horse-00", "Other-Horse-43", None)).Success);
            Assert.True((await client.ChangeAuthorizationPasswordAsync("Correct-Horse-42", "Other-Horse-43", None)).Success);
            Assert.True((await client.RemoveAuthorizationPasswordAsync("Other-Horse-43", None)).Success);
            Assert.False((await client.GetAuthorizationStatusAsync(None)).Status.Configured);
            // The tests run as root, an elevated caller: the administrator reset clears a password.
            Assert.True((await client.ConfigureAuthorizationPasswordAsync("Correct-Horse-42", None)).Success);
            Assert.True((await client.AdminResetAuthorizationAsync(None)).Success);
        }
        finally
        {
            // If the password is still set, it is removed straight through the store file instead
            // of the pipe, so later tests don't meet a gated service.
            if ((await client.GetAuthorizationStatusAsync(None)).Status.Configured)
                new AuthorizationVerifier(new JsonAuthorizationStore(UserDataFile("authorization.json"))).RemovePassword();
            if (ruleId is not null) await client.RemoveExclusionAsync(new RemoveExclusionRequest(ruleId), None);
            await client.DeleteScheduledTaskAsync(schedule.Id, None);
        }
        // Shows the cleanup left no password configured.
        Assert.False((await client.GetAuthorizationStatusAsync(None)).Status.Configured);
    }

    [Fact]
    public async Task J39_product_health_and_support_bundle_report_the_running_service()
    {
        await using var client = service.CreateClient();

        var health = (await client.GetProductHealthAsync(None)).Health;
        var bundle = (await client.GetSupportBundleAsync(None)).Bundle;

        // The health report must list the IPC host as Ok, and the support bundle JSON must carry
        // the same rollup and host mode as the report.
        Assert.Contains(health.Components, c => c.Component == "IPC host" && c.State == "Ok");
        Assert.Equal("DevConsole", health.ServiceMode);
        Assert.StartsWith("LanteLin-SupportBundle-", bundle.FileName);
        using var json = JsonDocument.Parse(bundle.Content);
        Assert.Equal(health.Overall, json.RootElement.GetProperty("rollup").GetString());
        Assert.Equal("DevConsole", json.RootElement.GetProperty("configuration").GetProperty("hostMode").GetString());
    }

    [Fact]
    public async Task J40_configuration_export_compare_import_and_reset()
    {
        await using var client = service.CreateClient();
        try
        {
            var exported = await client.ExportConfigurationAsync(None);
            var same = await client.CompareConfigurationAsync(exported.Json, None);
            // Flips only AutoQuarantine in the exported profile, so the compare should report
            // exactly one changed section.
            var changed = exported.Profile with { Settings = exported.Profile.Settings with { AutoQuarantine = !exported.Profile.Settings.AutoQuarantine } };
            var changedJson = JsonSerializer.Serialize(changed);
            var different = await client.CompareConfigurationAsync(changedJson, None);
            var imported = await client.ImportConfigurationAsync(changedJson, None);
            // After the import, the service's configuration matches the changed profile.
            var afterImport = await client.CompareConfigurationAsync(changedJson, None);
            var reset = await client.ResetConfigurationAsync(None);
            var afterReset = (await client.GetSettingsAsync(None)).Settings;
            // Malformed JSON is refused.
            var invalid = await client.ImportConfigurationAsync("{ not json", None);
            // Back to the configuration found, for the other tests sharing the service.
            var restored = await client.ImportConfigurationAsync(exported.Json, None);

            Assert.Null(same.Error);
            Assert.Equal(["No differences."], same.Differences);
            Assert.Equal(["Settings: changed"], different.Differences);
            Assert.True(imported.Success, imported.Error);
            Assert.Contains("Settings", imported.Applied);
            Assert.Equal(["No differences."], afterImport.Differences);
            Assert.True(reset.Success);
            Assert.True(afterReset.AutoQuarantine);
            Assert.False(invalid.Success);
            Assert.True(restored.Success, restored.Error);
        }
        finally
        {
            DeleteSettingsFile();
        }
    }

    /// <summary>
    /// Polls every 200 ms while the job is Running or Idle, for up to 60 seconds. After that it
    /// returns the last status, even if the scan hasn't finished.
    /// </summary>
    private static async Task<ScanStatus> ScanAsync(NamedPipeScanControlClient client, string folder)
    {
        var started = await client.StartScanAsync(new StartScanRequest(new ScanRequest(ScanType.Custom, folder)), None);
        ScanStatus status;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        do
        {
            await Task.Delay(200);
            status = (await client.GetScanStatusAsync(new GetScanStatusRequest(started.JobId), None)).Status;
        } while (status.State is ScanState.Running or ScanState.Idle && DateTime.UtcNow < deadline);
        return status;
    }

    private async Task<bool> SettingsFileMatchesAsync(Func<string, bool> match)
    {
        // The first check is immediate, and each failed one is followed by a 100 ms wait, so
        // matching is tried 50 times over about five seconds before it gives up with false.
        for (var i = 0; i < 50; i++, await Task.Delay(100))
            if (File.Exists(UserDataFile("settings.json")) && match(await File.ReadAllTextAsync(UserDataFile("settings.json"))))
                return true;
        return false;
    }

    /// <summary>Back to "no settings file", the state other tests sharing the service start from.</summary>
    private void DeleteSettingsFile() => File.Delete(UserDataFile("settings.json"));
}
