using LanteLin.Contracts;
using LanteLin.Core.Startup;
using LanteLin.Core.SystemSecurity;
using LanteLin.Service.Startup;

namespace LanteLin.Service.SystemSecurity;

/// <summary>The programs started at logon: the Run/RunOnce keys and Startup folders (services are left out).</summary>
public sealed class WindowsStartupProgramsProvider : IStartupProgramsProvider
{
    public IReadOnlyList<StartupProgramDto> Get() =>
        new WindowsAutostartEnumerator().EnumerateAsync(CancellationToken.None).GetAwaiter().GetResult()
            .Where(e => e.Source != AutostartSource.Service)
            .Select(e => new StartupProgramDto(e.Name, e.Command ?? string.Empty, e.Location, e.Source.ToString()))
            .ToArray();
}
