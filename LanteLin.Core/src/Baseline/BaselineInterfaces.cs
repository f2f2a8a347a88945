using LanteLin.Contracts;

namespace LanteLin.Core.Baseline;

/// <summary>Extra CIS-style checks read from the platform (Windows: password policy and similar).</summary>
public interface IBaselineCheckProvider
{
    IReadOnlyList<BaselineCheckDto> GetChecks();
}

/// <summary>The security baseline command.</summary>
public interface ISecurityBaselineCommandHandler
{
    Task<GetSecurityBaselineResponse> GetBaselineAsync(GetSecurityBaselineRequest request, CancellationToken cancellationToken);
}
