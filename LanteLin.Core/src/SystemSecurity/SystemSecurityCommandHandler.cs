/*
 * Answers four read-only queries synchronously and wraps each result in an already completed task.
 * The posture, startup and service queries catch any exception from their provider and carry on
 * with null or an empty list, so a response is still built. GetSystemInfoAsync and the IsWarm
 * reads have no such catch. Each Warming flag is the inverse of the info provider's IsWarm.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.SystemSecurity;

/// <summary>
/// Read-only system security: system facts, the resolved posture, the startup list and the
/// services audit. A failing probe degrades its answer to empty instead of failing the request.
/// </summary>
public sealed class SystemSecurityCommandHandler : ISystemSecurityCommandHandler
{
    /// <summary>Upper bound on startup programs returned.</summary>
    public const int MaxStartupPrograms = 500;

    private readonly ISystemInfoProvider _systemInfo;
    /// <summary>
    /// When no factory is given, it yields two null flags, so both protection items report Unknown
    /// and are left out of the score.
    /// </summary>
    private readonly Func<SecurityPostureInputs> _postureInputs;
    private readonly IStartupProgramsProvider _startupPrograms;
    private readonly IServiceAuditProvider _serviceAudit;

    public SystemSecurityCommandHandler(
        ISystemInfoProvider systemInfo,
        Func<SecurityPostureInputs>? postureInputs,
        IStartupProgramsProvider startupPrograms,
        IServiceAuditProvider serviceAudit)
    {
        _systemInfo = systemInfo ?? throw new ArgumentNullException(nameof(systemInfo));
        _postureInputs = postureInputs ?? (() => new SecurityPostureInputs(null, null));
        _startupPrograms = startupPrograms ?? throw new ArgumentNullException(nameof(startupPrograms));
        _serviceAudit = serviceAudit ?? throw new ArgumentNullException(nameof(serviceAudit));
    }

    public Task<GetSystemInfoResponse> GetSystemInfoAsync(GetSystemInfoRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetSystemInfoResponse(_systemInfo.Get(), Warming: !_systemInfo.IsWarm));

    public Task<GetSecurityPostureResponse> GetSecurityPostureAsync(GetSecurityPostureRequest request, CancellationToken cancellationToken)
    {
        SystemInfoDto? info;
        try { info = _systemInfo.Get(); }
        catch { info = null; }

        SecurityPostureInputs? inputs;
        // The factory runs on every request. If it throws, inputs are null, which the calculator
        // treats the same as both flags unknown.
        try { inputs = _postureInputs(); }
        catch { inputs = null; }

        return Task.FromResult(new GetSecurityPostureResponse(
            SecurityPostureCalculator.Compute(info, inputs), Warming: !_systemInfo.IsWarm));
    }

    public Task<GetStartupProgramsResponse> GetStartupProgramsAsync(GetStartupProgramsRequest request, CancellationToken cancellationToken)
    {
        IReadOnlyList<StartupProgramDto> programs;
        try { programs = _startupPrograms.Get(); }
        catch { programs = Array.Empty<StartupProgramDto>(); }

        // The truncation flag compares the full count: 620 programs return the first 500 and true,
        // while exactly 500 return all of them and false.
        return Task.FromResult(new GetStartupProgramsResponse(
            programs.Take(MaxStartupPrograms).ToArray(), programs.Count > MaxStartupPrograms));
    }

    public Task<GetServiceAuditResponse> GetServiceAuditAsync(GetServiceAuditRequest request, CancellationToken cancellationToken)
    {
        IReadOnlyList<ServiceAuditItemDto> services;
        try { services = _serviceAudit.Get(); }
        catch { services = Array.Empty<ServiceAuditItemDto>(); }

        // Concerns first, then by name, so the services worth a look lead the list.
        var ordered = services
            .OrderByDescending(s => s.Concern)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The second value is how many services carry the concern flag; sorting does not change
        // that count.
        return Task.FromResult(new GetServiceAuditResponse(ordered, ordered.Count(s => s.Concern)));
    }
}
