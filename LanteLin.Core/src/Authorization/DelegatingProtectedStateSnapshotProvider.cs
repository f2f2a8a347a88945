using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// <see cref="IProtectedStateSnapshotProvider"/> resolved from delegates. The composition root wires
/// this to the production state reads (the extracted settings service, the real task backend, the
/// quarantine provider, …), so Core owns no settings file, registry or task round-trip. Each
/// capability is opt-in: a delegate left unset resolves to an indeterminate snapshot for that
/// property, so the rule stays fail-closed until the caller supplies the read.
/// </summary>
public sealed class DelegatingProtectedStateSnapshotProvider : IProtectedStateSnapshotProvider
{
    /// <summary>
    /// Each delegate returns null when its state cannot be read; a null result and an unset
    /// delegate both reach the caller as the same indeterminate answer.
    /// </summary>
    public Func<CancellationToken, Task<SettingsDto?>>? Settings { get; init; }

    public Func<CancellationToken, Task<UsbPolicyDto?>>? UsbPolicy { get; init; }

    /// <summary>
    /// Resolves <c>UpdatePolicyDto.AutoCheckOnStart</c>. Supplying no delegate leaves it
    /// indeterminate.
    /// </summary>
    public Func<CancellationToken, Task<bool?>>? UpdateAutoCheck { get; init; }

    /// <summary>The full profile list; the active profile is identified by its own <c>IsActive</c>.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<ParentalProfileDto>?>>? ParentalProfiles { get; init; }

    /// <summary>Resolves the active profile's id directly, for callers that want it without the list.</summary>
    public Func<CancellationToken, Task<string?>>? ActiveParentalProfileId { get; init; }

    /// <summary>
    /// Receives the baseline type passed to GetBaselineExistsAsync unchanged; null means "unknown",
    /// which is distinct from false ("no baseline").
    /// </summary>
    public Func<string, CancellationToken, Task<bool?>>? BaselineExists { get; init; }

    public Func<CancellationToken, Task<IReadOnlyList<ScheduledTaskDto>?>>? ScheduledTasks { get; init; }

    /// <summary>
    /// Receives the quarantine id as given; a null result cannot be told apart from an unset
    /// delegate.
    /// </summary>
    public Func<string, CancellationToken, Task<QuarantineTargetInfo?>>? QuarantineItem { get; init; }

    /// <summary>
    /// The null-conditional returns null when the delegate is unset, so ?? supplies a completed
    /// null task rather than a null Task that would throw when awaited.
    /// </summary>
    public Task<SettingsDto?> GetCurrentSettingsAsync(CancellationToken ct)
        => Settings?.Invoke(ct) ?? Task.FromResult<SettingsDto?>(null);

    public Task<UsbPolicyDto?> GetCurrentUsbPolicyAsync(CancellationToken ct)
        => UsbPolicy?.Invoke(ct) ?? Task.FromResult<UsbPolicyDto?>(null);

    public Task<bool?> GetUpdateAutoCheckAsync(CancellationToken ct)
        => UpdateAutoCheck?.Invoke(ct) ?? Task.FromResult<bool?>(null);

    public Task<IReadOnlyList<ParentalProfileDto>?> GetParentalProfilesAsync(CancellationToken ct)
        => ParentalProfiles?.Invoke(ct) ?? Task.FromResult<IReadOnlyList<ParentalProfileDto>?>(null);

    public Task<string?> GetActiveParentalProfileIdAsync(CancellationToken ct)
        => ActiveParentalProfileId?.Invoke(ct) ?? Task.FromResult<string?>(null);

    public Task<bool?> GetBaselineExistsAsync(string baselineType, CancellationToken ct)
        => BaselineExists?.Invoke(baselineType, ct) ?? Task.FromResult<bool?>(null);

    public Task<IReadOnlyList<ScheduledTaskDto>?> GetScheduledTasksAsync(CancellationToken ct)
        => ScheduledTasks?.Invoke(ct) ?? Task.FromResult<IReadOnlyList<ScheduledTaskDto>?>(null);

    public Task<QuarantineTargetInfo?> GetQuarantineItemAsync(string id, CancellationToken ct)
        => QuarantineItem?.Invoke(id, ct) ?? Task.FromResult<QuarantineTargetInfo?>(null);
}
