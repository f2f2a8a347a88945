namespace LanteLin.Core.Update;

/// <summary>Installs a staged release after re-checking every precondition.</summary>
public interface IUpdateInstaller
{
    Task<UpdateInstallResult> InstallAsync(string releaseId, UpdateClientContext client, CancellationToken cancellationToken);
}
