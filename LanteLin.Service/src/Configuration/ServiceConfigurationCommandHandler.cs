/*
 * Exports, imports, resets and compares the service's configuration as one JSON profile.
 * BuildCurrentAsync gathers settings, the web allowlist, the USB policy and the notification rules
 * from their command handlers, then adds the scheduled tasks and report packs from their stores.
 * ImportAsync validates a profile, applies its sections one after another in a fixed order, and
 * reports which ones were applied. ResetAsync walks the same sections back to built-in defaults.
 * The same indented serializer options are used to write and read profiles.
 */
using System.Text.Json;
using LanteLin.Contracts;
using LanteLin.Core.ActionCenter;
using LanteLin.Core.Configuration;
using LanteLin.Core.Reports;
using LanteLin.Core.Scheduling2;
using LanteLin.Core.Settings;
using LanteLin.Core.Usb;
using LanteLin.Core.WebProtection;

namespace LanteLin.Service.Configuration;

// Assembles a profile from the live handlers and applies one back, including the
// file-managed schedules and report packs.
public sealed class ServiceConfigurationCommandHandler(
    ISettingsCommandHandler settings, IWebProtectionCommandHandler web, IUsbCommandHandler usb,
    IActionCenterCommandHandler actionCenter, ScheduledTaskStore scheduledTasks, ReportPackStore reportPacks,
    string productVersion, Func<DateTimeOffset>? nowUtc = null) : IConfigurationCommandHandler
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly ISettingsCommandHandler _settings = settings;
    private readonly IWebProtectionCommandHandler _web = web;
    private readonly IUsbCommandHandler _usb = usb;
    private readonly IActionCenterCommandHandler _actionCenter = actionCenter;
    private readonly ScheduledTaskStore _scheduledTasks = scheduledTasks;
    private readonly ReportPackStore _reportPacks = reportPacks;
    private readonly string _productVersion = productVersion ?? "unknown";
    /// <summary>
    /// The clock can be injected. Without it, the export timestamp comes from the current UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);

    private async Task<ConfigurationProfileDto> BuildCurrentAsync(CancellationToken ct)
    {
        var s = await _settings.GetAsync(new GetSettingsRequest(), ct).ConfigureAwait(false);
        var allowlist = await _web.GetAllowlistAsync(new GetWebAllowlistRequest(), ct).ConfigureAwait(false);
        var usb = await _usb.GetPolicyAsync(new GetUsbPolicyRequest(), ct).ConfigureAwait(false);
        var rules = await _actionCenter.GetRulesAsync(new GetNotificationRulesRequest(), ct).ConfigureAwait(false);
        // Exports always carry schema version 1 and a timestamp in the "u" universal sortable
        // format.
        return new ConfigurationProfileDto(
            1, _productVersion, _nowUtc().ToString("u"),
            s.Settings, allowlist.Allowlist.Domains, usb.Policy, rules.Rules,
            _scheduledTasks.All(), _reportPacks.All());
    }

    public async Task<ExportConfigurationResponse> ExportAsync(ExportConfigurationRequest request, CancellationToken cancellationToken)
    {
        var profile = await BuildCurrentAsync(cancellationToken).ConfigureAwait(false);
        // Returns both the indented JSON text and the profile object it was serialized from.
        return new ExportConfigurationResponse(JsonSerializer.Serialize(profile, Json), profile);
    }

    public async Task<ImportConfigurationResponse> ImportAsync(ImportConfigurationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ConfigurationProfileDto? profile;
        // Malformed JSON becomes a failed response carrying the parser's message, instead of an
        // exception.
        try { profile = JsonSerializer.Deserialize<ConfigurationProfileDto>(request.Json, Json); }
        catch (Exception ex) { return new ImportConfigurationResponse(false, "Invalid profile JSON: " + ex.Message, Array.Empty<string>()); }
        if (profile is null) return new ImportConfigurationResponse(false, "Empty profile.", Array.Empty<string>());
        // Only newer schemas are rejected. Version 1 and any lower number are accepted.
        if (profile.SchemaVersion > 1)
            return new ImportConfigurationResponse(false, $"Profile schema {profile.SchemaVersion} is newer than supported ({1}).", Array.Empty<string>());
        // Settings, USB policy and notification rules are required. A missing allowlist, task list
        // or report pack list is applied as empty, which clears that set.
        if (profile.Settings is null || profile.UsbPolicy is null || profile.NotificationRules is null)
            return new ImportConfigurationResponse(false, "Profile is missing required sections.", Array.Empty<string>());

        // Records each section as it succeeds. There is no rollback, so if a later step throws,
        // the earlier sections stay applied and are listed in the response.
        var applied = new List<string>();
        try
        {
            await _settings.SaveAsync(new SaveSettingsRequest(profile.Settings), cancellationToken).ConfigureAwait(false);
            applied.Add("Settings");
            await ReconcileAllowlistAsync(profile.WebAllowlist ?? Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
            applied.Add("Allowlist");
            await _usb.SetPolicyAsync(new SetUsbPolicyRequest(profile.UsbPolicy), cancellationToken).ConfigureAwait(false);
            applied.Add("USB policy");
            await _actionCenter.SetRulesAsync(new SetNotificationRulesRequest(profile.NotificationRules), cancellationToken).ConfigureAwait(false);
            applied.Add("Notification rules");
            // Schedules and report packs: replace the corresponding file-managed sets from the profile.
            foreach (var existing in _scheduledTasks.All()) _scheduledTasks.Delete(existing.Id);
            foreach (var t in profile.ScheduledTasks ?? Array.Empty<ScheduledTaskDto>()) _scheduledTasks.Save(t);
            applied.Add("Scheduled tasks");
            // Report packs follow the same delete-all-then-save pattern.
            foreach (var existing in _reportPacks.All()) _reportPacks.Delete(existing.Id);
            foreach (var p in profile.ReportPacks ?? Array.Empty<ReportPackDto>()) _reportPacks.Save(p);
            applied.Add("Report packs");
            return new ImportConfigurationResponse(true, null, applied);
        }
        catch (Exception ex)
        {
            // For example, if the USB step throws, the message reads "Apply failed after Settings,
            // Allowlist: " followed by the exception message.
            return new ImportConfigurationResponse(false, "Apply failed after " + string.Join(", ", applied) + ": " + ex.Message, applied);
        }
    }

    /// <summary>
    /// Computes a case-insensitive difference between the live allowlist and the desired one. For
    /// example, current {a.com, B.com} and desired {b.com, c.com} removes a.com, adds c.com and
    /// leaves B.com alone. Removals run before additions.
    /// </summary>
    private async Task ReconcileAllowlistAsync(IReadOnlyList<string> desired, CancellationToken ct)
    {
        var current = (await _web.GetAllowlistAsync(new GetWebAllowlistRequest(), ct).ConfigureAwait(false)).Allowlist.Domains;
        var want = new HashSet<string>(desired, StringComparer.OrdinalIgnoreCase);
        var have = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        foreach (var remove in have.Where(d => !want.Contains(d)))
            await _web.RemoveAllowlistAsync(new RemoveWebAllowlistRequest(remove), ct).ConfigureAwait(false);
        foreach (var add in want.Where(d => !have.Contains(d)))
            await _web.AddAllowlistAsync(new AddWebAllowlistRequest(add), ct).ConfigureAwait(false);
    }

    public async Task<ResetConfigurationResponse> ResetAsync(ResetConfigurationRequest request, CancellationToken cancellationToken)
    {
        // Resets in the same order as import: settings are reset, the allowlist is emptied, the
        // USB policy is set to "Allow" with true, the notification rules are set to "Low", and
        // then all tasks and report packs are deleted.
        await _settings.ResetAsync(new ResetSettingsRequest(), cancellationToken).ConfigureAwait(false);
        await ReconcileAllowlistAsync(Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        await _usb.SetPolicyAsync(new SetUsbPolicyRequest(new UsbPolicyDto("Allow", true)), cancellationToken).ConfigureAwait(false);
        await _actionCenter.SetRulesAsync(new SetNotificationRulesRequest(new NotificationRulesDto("Low")), cancellationToken).ConfigureAwait(false);
        foreach (var t in _scheduledTasks.All()) _scheduledTasks.Delete(t.Id);
        foreach (var p in _reportPacks.All()) _reportPacks.Delete(p.Id);
        // Any exception from the steps above propagates to the caller instead of producing a
        // failed response.
        return new ResetConfigurationResponse(true);
    }

    public async Task<CompareConfigurationResponse> CompareAsync(CompareConfigurationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ConfigurationProfileDto? other;
        try { other = JsonSerializer.Deserialize<ConfigurationProfileDto>(request.Json, Json); }
        catch (Exception ex) { return new CompareConfigurationResponse(Array.Empty<string>(), "Invalid profile JSON: " + ex.Message); }
        // Unlike import, no schema version or required-section checks are made before diffing. The
        // live profile is passed first and the supplied one second.
        if (other is null) return new CompareConfigurationResponse(Array.Empty<string>(), "Empty profile.");
        var current = await BuildCurrentAsync(cancellationToken).ConfigureAwait(false);
        return new CompareConfigurationResponse(ConfigurationDiffer.Diff(current, other), null);
    }
}
