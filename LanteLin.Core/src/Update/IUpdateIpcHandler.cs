/*
 * Declares the update command set served over IPC: one asynchronous method per request type, each
 * answering with its paired response and taking a cancellation token.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Update;

/// <summary>The update commands the IPC host serves.</summary>
public interface IUpdateIpcHandler
{
    Task<GetUpdateStatusResponse> GetStatusAsync(GetUpdateStatusRequest request, CancellationToken cancellationToken);
    Task<CheckForUpdatesResponse> CheckAsync(CheckForUpdatesRequest request, CancellationToken cancellationToken);
    Task<InstallUpdateResponse> InstallAsync(InstallUpdateRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Approval is its own command because, under the Notify policy, a release installs only after
    /// the user approves it.
    /// </summary>
    Task<ApproveUpdateResponse> ApproveAsync(ApproveUpdateRequest request, CancellationToken cancellationToken);
    Task<SetUpdateChannelResponse> SetChannelAsync(SetUpdateChannelRequest request, CancellationToken cancellationToken);
    Task<ReportUserActivityResponse> ReportUserActivityAsync(ReportUserActivityRequest request, CancellationToken cancellationToken);
}
