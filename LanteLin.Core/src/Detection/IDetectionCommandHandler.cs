using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>The findings command of the control pipe (shared by the detection, IDS and cloud findings views).</summary>
public interface IDetectionCommandHandler
{
    Task<GetFindingsResponse> GetFindingsAsync(GetFindingsRequest request, CancellationToken cancellationToken);
}
