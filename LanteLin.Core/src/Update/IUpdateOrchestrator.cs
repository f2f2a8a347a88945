namespace LanteLin.Core.Update;

/// <summary>The one update authority: check, approve and install, with a status snapshot.</summary>
public interface IUpdateOrchestrator
{
    UpdateStatus GetStatus();
    Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken);
    Task<UpdateStatus> ApproveAsync(string releaseId, CancellationToken cancellationToken);
    Task<UpdateStatus> InstallAsync(string releaseId, CancellationToken cancellationToken);
}
