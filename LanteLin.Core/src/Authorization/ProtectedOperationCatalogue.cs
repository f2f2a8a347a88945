using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>One protected operation's user-facing identity.</summary>
public sealed record ProtectedOperationInfo(ProtectedOperationId Id, string DisplayName);

/// <summary>
/// The closed set of operations that require the settings password once it is configured. Held in
/// Core so every consumer references one definition instead of copying it.
/// </summary>
public sealed class ProtectedOperationCatalogue : IProtectedOperationCatalogue
{
    /// <summary>Shared instance; the catalogue is immutable.</summary>
    public static ProtectedOperationCatalogue Instance { get; } = new();

    /// <summary>
    /// Entries appear in display order; the order does not affect IsProtected or PrimaryOperation.
    /// </summary>
    private static readonly IReadOnlyList<ProtectedOperationInfo> All = new[]
    {
        new ProtectedOperationInfo(ProtectedOperationId.DisableRealTimeProtection, "Disable or weaken real-time protection"),
        new ProtectedOperationInfo(ProtectedOperationId.DisableMalwareEngine, "Disable the malware engine"),
        new ProtectedOperationInfo(ProtectedOperationId.DisableOrWeakenDetection, "Change the detection engine or its mode"),
        new ProtectedOperationInfo(ProtectedOperationId.AddModifyOrRemoveExclusion, "Add, edit, or remove an exclusion"),
        new ProtectedOperationInfo(ProtectedOperationId.DisableScheduledProtectionJobs, "Disable scheduled protection jobs"),
        new ProtectedOperationInfo(ProtectedOperationId.DisableAutomaticUpdates, "Disable automatic updates"),
        new ProtectedOperationInfo(ProtectedOperationId.DisableTamperProtection, "Weaken tamper-protection settings"),
        new ProtectedOperationInfo(ProtectedOperationId.ChangeOrRemovePassword, "Change or remove the settings password"),
        new ProtectedOperationInfo(ProtectedOperationId.PrepareForUninstall, "Prepare to uninstall"),
        new ProtectedOperationInfo(ProtectedOperationId.AdministratorResetAuthorization, "Administrator reset of password protection"),
        new ProtectedOperationInfo(ProtectedOperationId.RestoreQuarantinedFile, "Restore a quarantined item"),
        new ProtectedOperationInfo(ProtectedOperationId.AddRestoredFileToExclusions, "Add a restored item to exclusions"),
        new ProtectedOperationInfo(ProtectedOperationId.AcceptSecurityBaseline, "Accept or reset a security baseline"),
        new ProtectedOperationInfo(ProtectedOperationId.ReduceParentalRestrictions, "Reduce parental-control restrictions"),
        new ProtectedOperationInfo(ProtectedOperationId.DisableRemovableMediaScanning, "Disable removable-media scanning"),
    };

    /// <summary>
    /// Built from All, so adding an entry above is enough for IsProtected to accept the new id.
    /// </summary>
    private static readonly HashSet<ProtectedOperationId> Set = All.Select(o => o.Id).ToHashSet();

    /// <summary>Every operation in the catalogue.</summary>
    public IReadOnlyList<ProtectedOperationInfo> Operations => All;

    /// <summary>True when this operation is in the catalogue.</summary>
    public bool IsProtected(ProtectedOperationId id) => Set.Contains(id);

    /// <summary>The catalogue entry, or null when the id is not protected.</summary>
    public ProtectedOperationInfo? Get(ProtectedOperationId id) => All.FirstOrDefault(o => o.Id == id);
}
