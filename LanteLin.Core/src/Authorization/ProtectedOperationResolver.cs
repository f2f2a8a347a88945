using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteLin.Contracts;
using LanteLin.Core.WebProtection;

namespace LanteLin.Core.Authorization;

/// <summary>
/// Pure SERVICE-side resolver: maps a plain-IPC command to a Protected operation + the
/// canonical target/delta, WITHOUT executing. Reads current state via the injected provider
/// (IO), so it MUST be invoked by the service BEFORE any lock/execute. Most protected
/// commands are fail-closed on an unreadable payload / unknown target
/// (<see cref="ProtectionResolutionKind.Malformed"/>); no-op protected-disable probes are
/// NOT_PROTECTED so that no challenge/token/receipt is minted.
///
/// Conservative (never NOT_PROTECTED) resolutions (fail closed): Import*, ResetSettings*,
/// ResetConfiguration. An enable is NOT_PROTECTED; every non-no-op disable is Protected,
/// including a restore that also adds an exclusion (two protected effects).
/// </summary>
public sealed class ProtectedOperationResolver
{
    private readonly IProtectedStateSnapshotProvider _state;
    public ProtectedOperationResolver(IProtectedStateSnapshotProvider state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    public async Task<ResolvedProtection> ResolveAsync(IpcCommand command, string payloadJson, CancellationToken ct)
    {
        try
        {
            switch (command)
            {
                case IpcCommand.AddExclusion:
                    return ResolveAddExclusion(payloadJson);
                case IpcCommand.RemoveExclusion:
                    return ResolveRemoveExclusion(payloadJson);
                case IpcCommand.AddWebAllowlist:
                    return ResolveAddWebAllowlist(payloadJson);
                case IpcCommand.RestoreQuarantine:
                    return await ResolveRestore(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.RelaxSelfDefenseHardening:
                    return ResolveRelaxSelfDefense(payloadJson);
                case IpcCommand.DeleteScheduledTask:
                    return await ResolveDeleteScheduledTask(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.SaveScheduledTask:
                    return await ResolveSaveScheduledTask(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.SetUpdateChannel:
                    return await ResolveSetUpdateChannel(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.SetBehaviorMonitor:
                    return ResolveSetBehaviorMonitor(payloadJson);
                case IpcCommand.SetUsbPolicy:
                    return await ResolveSetUsbPolicy(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.SetParentalProfile:
                    return await ResolveSetParentalProfile(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.SetActiveProfile:
                    return await ResolveSetActiveProfile(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.DeleteBaseline:
                    return await ResolveBaseline("startup", "accept", ct).ConfigureAwait(false);
                case IpcCommand.ResetBaseline:
                    return await ResolveBaseline("startup", "reset", ct).ConfigureAwait(false);
                case IpcCommand.DeleteSoftwareBaseline:
                    return await ResolveBaseline("software", "accept", ct).ConfigureAwait(false);
                case IpcCommand.ResetSoftwareBaseline:
                    return await ResolveBaseline("software", "reset", ct).ConfigureAwait(false);
                case IpcCommand.SaveSettings:
                    return await ResolveSaveSettings(payloadJson, ct).ConfigureAwait(false);
                case IpcCommand.ImportSettings:
                    return ConservativeComposite(
                        "ImportSettings",
                        Content<ImportSettingsRequest>(payloadJson, r => r.Json));
                case IpcCommand.ImportConfiguration:
                    return ConservativeComposite(
                        "ImportConfiguration",
                        Content<ImportConfigurationRequest>(payloadJson, r => r.Json));
                case IpcCommand.ResetSettingsToDefaults:
                    return ConservativeComposite("ResetSettingsToDefaults", null);
                case IpcCommand.ResetConfiguration:
                    return ConservativeComposite("ResetConfiguration", null);
                default:
                    return ResolvedProtection.NotProtected;
            }
        }
        catch
        {
            return ResolvedProtection.Malformed;
        }
    }

    // Canonicalizes by CONTENT (the real Path/Value), not the client id, so a challenge
    // bound to one excluded path can never authorize adding a different one.
    private static ResolvedProtection ResolveAddExclusion(string json)
    {
        var r = IpcJson.Deserialize<AddExclusionRequest>(json);
        string target = r.Kind == ExclusionKind.Hash
            ? ProtectedTargetCanonicalizer.CanonicalSha256(r.Value)
            : ProtectedTargetCanonicalizer.CanonicalPath(r.Value);
        return target == ProtectedTargetCanonicalizer.Invalid
            ? ResolvedProtection.Malformed
            : ResolvedProtection.Protect(target, ProtectedOperationId.DetectionExclusionChange);
    }

    private static ResolvedProtection ResolveRemoveExclusion(string json)
    {
        var r = IpcJson.Deserialize<RemoveExclusionRequest>(json);
        var target = ProtectedTargetCanonicalizer.CanonicalId(r.Id);
        return target == ProtectedTargetCanonicalizer.Invalid
            ? ResolvedProtection.Malformed
            : ResolvedProtection.Protect(target, ProtectedOperationId.DetectionExclusionChange);
    }

    private static ResolvedProtection ResolveAddWebAllowlist(string json)
    {
        var r = IpcJson.Deserialize<AddWebAllowlistRequest>(json);
        var domain = WebAllowlistRegistrableDomain(r.Domain);
        return domain is null
            ? ResolvedProtection.Malformed
            : ResolvedProtection.Protect($"domain:{domain}", ProtectedOperationId.DetectionExclusionChange);
    }

    // Canonicalize an auto-allow domain to its registrable (eTLD+1) host, so that e.g.
    // "other.example.com" is challenged as the same target as the stored "example.com".
    private static string? WebAllowlistRegistrableDomain(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var t = input.Trim().ToLowerInvariant();
        if (t.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(t, UriKind.Absolute, out var uri))
            t = uri.Host;
        var cut = t.IndexOf('/');
        if (cut >= 0) t = t[..cut];
        t = t.TrimStart('.').TrimEnd('.');
        if (t.Length == 0) return null;
        var registrable = PublicSuffixList.Bundled.Lookup(t).RegistrableDomain;
        return string.IsNullOrEmpty(registrable) ? null : registrable;
    }

    private async Task<ResolvedProtection> ResolveRestore(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<RestoreQuarantineRequest>(json);
        var id = ProtectedTargetCanonicalizer.CanonicalId(r.Id);
        if (id == ProtectedTargetCanonicalizer.Invalid) return ResolvedProtection.Malformed;

        // Restore alone is protected by the quarantine item id.
        if (!r.AddExclusion)
            return ResolvedProtection.Protect(id, ProtectedOperationId.QuarantineRestore);

        // Restore + exclude = TWO protected effects. Bind the secondary confirmation to the
        // actual quarantined path/hash so it cannot be reused for a different item or
        // exclusion scope. An unknown/unreadable target fails closed.
        QuarantineTargetInfo? q = await _state.GetQuarantineItemAsync(r.Id, ct).ConfigureAwait(false);
        if (q is null) return ResolvedProtection.Malformed;

        var composite = new List<string> { id, $"scope:{r.ExclusionScope}" };
        if (r.ExclusionScope is ExclusionScope.Path or ExclusionScope.Both)
        {
            var path = ProtectedTargetCanonicalizer.CanonicalPath(q.OriginalPath);
            if (path == ProtectedTargetCanonicalizer.Invalid) return ResolvedProtection.Malformed;
            composite.Add(path);
        }
        if (r.ExclusionScope is ExclusionScope.Hash or ExclusionScope.Both)
        {
            var hash = ProtectedTargetCanonicalizer.CanonicalSha256(q.Sha256);
            if (hash == ProtectedTargetCanonicalizer.Invalid) return ResolvedProtection.Malformed;
            composite.Add(hash);
        }
        return ResolvedProtection.Protect(
            string.Join("|", composite),
            ProtectedOperationId.QuarantineRestore,
            ProtectedOperationId.QuarantineRestoreWithExclusion);
    }

    private static ResolvedProtection ResolveRelaxSelfDefense(string json)
    {
        _ = IpcJson.Deserialize<RelaxSelfDefenseHardeningRequest>(json);
        return ResolvedProtection.Protect("self-defense", ProtectedOperationId.SelfDefenseHardeningChange);
    }

    private async Task<ResolvedProtection> ResolveDeleteScheduledTask(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<DeleteScheduledTaskRequest>(json);
        var id = ProtectedTargetCanonicalizer.CanonicalId(r.Id);
        if (id == ProtectedTargetCanonicalizer.Invalid) return ResolvedProtection.Malformed;
        var tasks = await _state.GetScheduledTasksAsync(ct).ConfigureAwait(false);
        // Unreadable snapshot: fail closed (a protection schedule might be the one being deleted).
        if (tasks is null)
            return ResolvedProtection.Protect(id, ProtectedOperationId.ScheduledProtectionTask);
        var target = tasks.FirstOrDefault(t => string.Equals(t.Id, r.Id, StringComparison.OrdinalIgnoreCase));
        // Missing/non-existent task: nothing to delete; don't lock against a no-op.
        if (target is null) return ResolvedProtection.NotProtected;
        // ONLY a protection schedule (Type==Protection) is protected.
        if (!IsProtectionSchedule(target)) return ResolvedProtection.NotProtected;
        return ResolvedProtection.Protect(id, ProtectedOperationId.ScheduledProtectionTask);
    }

    private async Task<ResolvedProtection> ResolveSaveScheduledTask(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<SaveScheduledTaskRequest>(json);
        if (r.Task is null) return ResolvedProtection.Malformed;
        // Only DISABLING is protected (an enable never weakens protection).
        if (r.Task.Enabled) return ResolvedProtection.NotProtected;
        var id = ProtectedTargetCanonicalizer.CanonicalId(r.Task.Id);
        var tasks = await _state.GetScheduledTasksAsync(ct).ConfigureAwait(false);
        // Unreadable snapshot: fail closed on a DISABLE.
        if (tasks is null)
            return ResolvedProtection.Protect(
                (id == ProtectedTargetCanonicalizer.Invalid ? "id:(new)" : id) + "|disabled",
                ProtectedOperationId.ScheduledProtectionTask);
        var existing = tasks.FirstOrDefault(t => string.Equals(t.Id, r.Task.Id, StringComparison.OrdinalIgnoreCase));
        // No stored counterpart: not a locked disable.
        if (existing is null) return ResolvedProtection.NotProtected;
        if (!existing.Enabled) return ResolvedProtection.NotProtected;   // disable probe: disabled -> disabled no-op
        // Not stored as a protection entry: not a locked disable.
        if (!IsProtectionSchedule(existing)) return ResolvedProtection.NotProtected;
        // The stored entry decides: retyping a protection schedule while disabling it is still a locked disable.
        return ResolvedProtection.Protect(id + "|disabled", ProtectedOperationId.ScheduledProtectionTask);
    }

    /// <summary>True iff the schedule is a protection schedule (Type==Protection), the only
    /// schedule class the resolver protects.</summary>
    private static bool IsProtectionSchedule(ScheduledTaskDto t) => t.Type == ScheduledTaskType.Protection;

    private async Task<ResolvedProtection> ResolveSetUpdateChannel(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<SetUpdateChannelRequest>(json);
        // Only DISABLING daily updates is protected.
        if (r.AutoCheck) return ResolvedProtection.NotProtected;
        var current = await _state.GetUpdateAutoCheckAsync(ct).ConfigureAwait(false);
        if (current == false) return ResolvedProtection.NotProtected;   // already disabled -> no-op
        return ResolvedProtection.Protect(ProtectedTargetCanonicalizer.Transition("autoCheck", true, false), ProtectedOperationId.AutomaticDefinitionUpdateState);
    }

    private static ResolvedProtection ResolveSetBehaviorMonitor(string json)
    {
        var r = IpcJson.Deserialize<SetBehaviorMonitorRequest>(json);
        // Only DISABLING the monitor is protected; protected true->false only.
        return !r.Enabled
            ? ResolvedProtection.Protect(ProtectedTargetCanonicalizer.Transition("behaviorMonitor", true, false), ProtectedOperationId.BehaviorMonitorState)
            : ResolvedProtection.NotProtected;
    }

    private async Task<ResolvedProtection> ResolveSetUsbPolicy(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<SetUsbPolicyRequest>(json);
        if (r.Policy is null) return ResolvedProtection.Malformed;
        // Only disabling ScanOnInsert is protected.
        if (r.Policy.ScanOnInsert) return ResolvedProtection.NotProtected;
        var current = await _state.GetCurrentUsbPolicyAsync(ct).ConfigureAwait(false);
        if (current is not null && !current.ScanOnInsert) return ResolvedProtection.NotProtected;   // disable probe
        return ResolvedProtection.Protect($"usb:{r.Policy.Mode}|{ProtectedTargetCanonicalizer.Transition("scanOnInsert", true, false)}",
            ProtectedOperationId.UsbAutoScanPolicy);
    }

    // Saving a parental profile is protected only when it removes categories the stored
    // profile currently blocks; the target names the profile and the removed categories.
    private async Task<ResolvedProtection> ResolveSetParentalProfile(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<SetParentalProfileRequest>(json);
        if (string.IsNullOrWhiteSpace(r.ProfileId)) return ResolvedProtection.Malformed;
        var profiles = await _state.GetParentalProfilesAsync(ct).ConfigureAwait(false);
        var newCats = Categories(r.BlockedCategories);
        // Unreadable snapshot fails closed with a conservative target.
        if (profiles is null)
            return Protect14("parental:profile:" + r.ProfileId.Trim().ToLowerInvariant() + "|conservative");
        var current = profiles.FirstOrDefault(p => string.Equals(p.ProfileId, r.ProfileId, StringComparison.OrdinalIgnoreCase));
        if (current is null) return ResolvedProtection.NotProtected;   // new/unknown profile
        var added = Categories(current.BlockedCategories).Where(c => !newCats.Contains(c)).OrderBy(c => c, StringComparer.Ordinal).ToList();
        if (added.Count == 0) return ResolvedProtection.NotProtected;  // removes nothing -> idempotent
        return Protect14("parental:profile:" + r.ProfileId.Trim().ToLowerInvariant() + "|removed:" + string.Join(",", added));
    }

    // Switching the active parental profile: "none" -> "none" is NOT_PROTECTED; clearing the
    // selection, or any switch when the catalog is unreadable or no profile was active, is
    // protected with an `activeProfile:old->new` transition. Between two profiles, only a
    // switch that drops a currently blocked category is protected, bound by both profile ids
    // and the dropped categories.
    private async Task<ResolvedProtection> ResolveSetActiveProfile(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<SetActiveProfileRequest>(json);
        var profiles = await _state.GetParentalProfilesAsync(ct).ConfigureAwait(false);
        var currentId = await _state.GetActiveParentalProfileIdAsync(ct).ConfigureAwait(false);
        var newId = string.IsNullOrWhiteSpace(r.ProfileId) ? null : r.ProfileId.Trim();
        var oldId = string.IsNullOrWhiteSpace(currentId) ? null : currentId.Trim();
        // Clearing the selection is NOT_PROTECTED only when nothing was selected.
        if (newId is null)
            return oldId is null
                ? ResolvedProtection.NotProtected
                : Protect14(ProtectedTargetCanonicalizer.Transition("activeProfile", oldId, "(none)"));
        // A selection switch relaxes only if it drops a blocked category that was enabled under
        // the current profile and is not enabled under the new one.
        if (profiles is null || oldId is null)
            return Protect14(ProtectedTargetCanonicalizer.Transition("activeProfile", oldId ?? "(none)", newId));
        var oldCats = Categories(profiles
            .FirstOrDefault(p => string.Equals(p.ProfileId, oldId, StringComparison.OrdinalIgnoreCase))
            ?.BlockedCategories);
        var newCats = Categories(profiles
            .FirstOrDefault(p => string.Equals(p.ProfileId, newId, StringComparison.OrdinalIgnoreCase))
            ?.BlockedCategories);
        var dropped = oldCats.Where(c => !newCats.Contains(c)).OrderBy(c => c, StringComparer.Ordinal).ToList();
        if (dropped.Count == 0) return ResolvedProtection.NotProtected;   // switch drops nothing
        return Protect14($"activeProfile:{oldId}->{newId}|dropped:{string.Join(",", dropped)}");
    }

    private async Task<ResolvedProtection> ResolveBaseline(string type, string action, CancellationToken ct)
    {
        if (action == "accept")
        {
            var exists = await _state.GetBaselineExistsAsync(type, ct).ConfigureAwait(false);
            if (exists == false) return ResolvedProtection.NotProtected;   // deleting/replacing a non-existent baseline is a no-op
        }
        return ResolvedProtection.Protect(ProtectedTargetCanonicalizer.Baseline(type, action, null), ProtectedOperationId.FirstSeenBaselineCommand);
    }

    /// <summary>Unlike the composite Import/Reset paths, SaveSettings is resolved by the
    /// weakening comparator against the CURRENT settings snapshot. A save that does not weaken
    /// protection is NOT_PROTECTED; a weakening save is protected with the comparator's
    /// operation ids and a delta target built from its per-cause tuples. An unreadable
    /// snapshot fails closed (conservative composite).</summary>
    private async Task<ResolvedProtection> ResolveSaveSettings(string json, CancellationToken ct)
    {
        var r = IpcJson.Deserialize<SaveSettingsRequest>(json);
        if (r.Settings is null) return ResolvedProtection.Malformed;
        var current = await _state.GetCurrentSettingsAsync(ct).ConfigureAwait(false);
        if (current is null)
            return ConservativeComposite("SaveSettings", null);   // fail closed, never a self-permission
        SettingsWeakening c = SettingsWeakeningComparator.Compare(current, r.Settings);
        if (!c.IsWeakening) return ResolvedProtection.NotProtected;   // no weakening -> no challenge/token
        // Key the target on the canonical per-cause tuples, never on the incoming JSON.
        string delta = ProtectedTargetCanonicalizer.WeakeningDelta(c.DeltaTuples);
        return new ResolvedProtection(ProtectionResolutionKind.Protected, c.Operations, delta);
    }

    // Parental-filter weakening bound to the given target.
    private static ResolvedProtection Protect14(string target)
        => ResolvedProtection.Protect(target, ProtectedOperationId.ParentalFilterWeakening);

    private static HashSet<string> Categories(IEnumerable<string>? cats)
        => new((cats ?? Array.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim().ToLowerInvariant()),
               StringComparer.Ordinal);

    private static string? Content<T>(string json, Func<T, string?> pick)
        => pick(IpcJson.Deserialize<T>(json));

    // ImportSettings/ImportConfiguration/ResetSettings*/ResetConfiguration are
    // ALWAYS conservative: the request body does not tell us whether they
    // weaken protection, so state is never consulted. The target is still bound
    // to a SHA-256 of the exact content when present.
    private static ResolvedProtection ConservativeComposite(string commandName, string? content)
    {
        string key = content is { Length: > 0 }
            ? $"delta:composite:{commandName}:{Sha(content)}"
            : $"delta:composite:{commandName}";
        return ResolvedProtection.Protect(key, ProtectedOperationId.BehaviorMonitorState);
    }

    private static string Sha(string s)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
