using LanteLin.Core.Startup;
using LanteLin.Service.Utilities;

namespace LanteLin.Service.Startup;

/// <summary>Runs <c>schtasks /query /fo CSV /v</c>; null off Windows or when schtasks fails.</summary>
public sealed class ScheduledTaskCommandRunner : IScheduledTaskCommandRunner
{
    public Task<string?> QueryAsync(CancellationToken cancellationToken) =>
        ProcessOutput.RunAsync("schtasks.exe", "/query /fo CSV /v", TimeSpan.FromSeconds(60), cancellationToken);
}
