using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// The settings-password commands the IPC host serves: status, configure, change, remove and the
/// explicit authorization of a protected operation or of a pending requirement.
/// </summary>
public interface IAuthorizationCommandHandler
{
    Task<GetAuthorizationStatusResponse> GetStatusAsync(AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<ConfigureAuthorizationPasswordResponse> ConfigureAsync(ConfigureAuthorizationPasswordRequest req, AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<ChangeAuthorizationPasswordResponse> ChangeAsync(ChangeAuthorizationPasswordRequest req, AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<RemoveAuthorizationPasswordResponse> RemoveAsync(RemoveAuthorizationPasswordRequest req, AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<AuthorizeOperationResponse> AuthorizeAsync(AuthorizeOperationRequest req, AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<AuthorizeRequirementResponse> AuthorizeRequirementAsync(AuthorizeRequirementRequest req, AuthenticatedCallerContext? caller, CancellationToken ct);
    Task<AdminResetAuthorizationResponse> AdminResetAsync(AdminResetAuthorizationRequest req, AuthenticatedCallerContext? caller, CancellationToken ct);
}
