using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteLin.Contracts;
using LanteLin.Core.SystemSecurity;

namespace LanteLin.Core.Baseline;

/// <summary>
/// Assembles the §7.2 security baseline: system facts + agent-managed checks, scored
/// deterministically (MVP D7), and the completeness counts (R23).
/// </summary>
public sealed class SecurityBaselineCommandHandler : ISecurityBaselineCommandHandler
{
    private readonly ISystemInfoProvider _systemInfo;
    private readonly IBaselineCheckProvider _checks;

    public SecurityBaselineCommandHandler(ISystemInfoProvider systemInfo, IBaselineCheckProvider checks)
    {
        _systemInfo = systemInfo ?? throw new ArgumentNullException(nameof(systemInfo));
        _checks = checks ?? throw new ArgumentNullException(nameof(checks));
    }

    public Task<GetSecurityBaselineResponse> GetBaselineAsync(
        GetSecurityBaselineRequest request, CancellationToken cancellationToken)
    {
        // Any failure reading system info degrades to the agent checks only, instead of failing
        // the whole request.
        SystemInfoDto? info;
        try
        {
            info = _systemInfo.Get();
        }
        catch
        {
            info = null;
        }

        IReadOnlyList<BaselineCheckDto> netNew;
        try
        {
            netNew = _checks.GetChecks();
        }
        catch
        {
            // §D6 fail-open per record: a failed net-new probe set degrades to OS/system-info
            // facts only rather than wedging the request.
            netNew = Array.Empty<BaselineCheckDto>();
        }

        // Counts are taken from the assembled list, so Unknown checks appear in UnknownCount even
        // though the score ignores them.
        var checks = SecurityBaselineAssembler.Assemble(info, netNew);
        var (score, rating) = BaselineScore.Compute(checks);

        var baseline = new SecurityBaselineDto(
            Score: score,
            Rating: rating,
            Checks: checks,
            PassCount: checks.Count(c => c.Result == "Pass"),
            WarnCount: checks.Count(c => c.Result == "Warning"),
            FailCount: checks.Count(c => c.Result == "Fail"),
            UnknownCount: checks.Count(c => c.Result == "Unknown"));

        // Warming reflects IsWarm on its own; it is not set when the system-info read above
        // threw.
        return Task.FromResult(
            new GetSecurityBaselineResponse(baseline, Warming: !_systemInfo.IsWarm));
    }
}
