namespace LanteLin.Core.Update;

/// <summary>Stages the package of an authorized manifest; never runs it.</summary>
public interface IUpdateStagingService
{
    Task<UpdateStageResult> StageAsync(UpdateManifestVerification authorized, CancellationToken cancellationToken);
    AuthenticatedStage? TryGetAuthenticatedStage(string releaseId);
}
