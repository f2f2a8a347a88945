using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// Current-state reads the resolver uses to tell whether a change weakens protection. A null answer
/// means the state could not be read.
/// </summary>
public interface IProtectedStateSnapshotProvider
{
    Task<SettingsDto?> GetCurrentSettingsAsync(CancellationToken ct);
    Task<UsbPolicyDto?> GetCurrentUsbPolicyAsync(CancellationToken ct);
    Task<bool?> GetUpdateAutoCheckAsync(CancellationToken ct);
    Task<IReadOnlyList<ParentalProfileDto>?> GetParentalProfilesAsync(CancellationToken ct);
    Task<string?> GetActiveParentalProfileIdAsync(CancellationToken ct);
    Task<bool?> GetBaselineExistsAsync(string baselineType, CancellationToken ct);
    Task<IReadOnlyList<ScheduledTaskDto>?> GetScheduledTasksAsync(CancellationToken ct);
    Task<QuarantineTargetInfo?> GetQuarantineItemAsync(string id, CancellationToken ct);
}
