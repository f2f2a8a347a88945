namespace LanteLin.Core.Update;

/// <summary>Runs the Windows Installer on a staged package and returns its exit code.</summary>
public interface IMsiInvoker
{
    Task<int> InvokeAsync(string serviceResolvedPackagePath, CancellationToken cancellationToken);
}
