using LanteLin.Contracts;

namespace LanteLin.Core.Trial;

/// <summary>Dismisses the notice shown when the local trial starts.</summary>
public interface ITrialNoticeCommandHandler
{
    Task<AcknowledgeTrialNoticeResponse> AcknowledgeTrialNoticeAsync(AcknowledgeTrialNoticeRequest request, CancellationToken ct);
}
