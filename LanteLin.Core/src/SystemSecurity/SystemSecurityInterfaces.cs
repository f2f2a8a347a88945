using LanteLin.Contracts;

namespace LanteLin.Core.SystemSecurity;

/// <summary>Lists the programs started at logon (Windows: Run keys and Startup folders).</summary>
public interface IStartupProgramsProvider
{
    IReadOnlyList<StartupProgramDto> Get();
}

/// <summary>Lists the installed services with a concern flag (Windows: the service control manager).</summary>
public interface IServiceAuditProvider
{
    IReadOnlyList<ServiceAuditItemDto> Get();
}

/// <summary>System info, security posture, startup list and services audit commands.</summary>
public interface ISystemSecurityCommandHandler
{
    Task<GetSystemInfoResponse> GetSystemInfoAsync(GetSystemInfoRequest request, CancellationToken cancellationToken);
    Task<GetSecurityPostureResponse> GetSecurityPostureAsync(GetSecurityPostureRequest request, CancellationToken cancellationToken);
    Task<GetStartupProgramsResponse> GetStartupProgramsAsync(GetStartupProgramsRequest request, CancellationToken cancellationToken);
    Task<GetServiceAuditResponse> GetServiceAuditAsync(GetServiceAuditRequest request, CancellationToken cancellationToken);
}
