using LanteLin.Core.PatchMonitoring;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.PatchMonitoring;

/// <summary>Runs <c>winget list</c>; null off Windows, when winget is not installed, or when it fails.</summary>
public sealed class WingetProcessRunner : IWingetRunner
{
    public Task<string?> ListAsync(CancellationToken cancellationToken) =>
        ProcessOutput.RunAsync("winget.exe", "list --accept-source-agreements --disable-interactivity", TimeSpan.FromSeconds(90), cancellationToken);
}
