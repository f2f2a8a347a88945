using LanteLin.Contracts;

namespace LanteLin.Core.WebProtection;

/// <summary>Web Protection management commands: allowlist, history, overrides and extension health.</summary>
public interface IWebProtectionCommandHandler
{
    /// <summary>
    /// The request and response types come from LanteLin.Contracts, so these signatures follow that
    /// contract.
    /// </summary>
    Task<GetWebAllowlistResponse> GetAllowlistAsync(GetWebAllowlistRequest request, CancellationToken cancellationToken);
    Task<AddWebAllowlistResponse> AddAllowlistAsync(AddWebAllowlistRequest request, CancellationToken cancellationToken);
    Task<RemoveWebAllowlistResponse> RemoveAllowlistAsync(RemoveWebAllowlistRequest request, CancellationToken cancellationToken);
    Task<GetWebProtectionHistoryResponse> GetHistoryAsync(GetWebProtectionHistoryRequest request, CancellationToken cancellationToken);
    Task<RecordWebOverrideResponse> RecordOverrideAsync(RecordWebOverrideRequest request, CancellationToken cancellationToken);
    Task<GetWebProtectionHealthResponse> GetHealthAsync(GetWebProtectionHealthRequest request, CancellationToken cancellationToken);
    Task<ExtensionHeartbeatResponse> HeartbeatAsync(ExtensionHeartbeatRequest request, CancellationToken cancellationToken);
}
