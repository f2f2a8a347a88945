namespace LanteLin.Core.Hosting;

/// <summary>How the service process is hosted.</summary>
public enum HostMode
{
    /// <summary>Running as the installed Windows Service.</summary>
    WindowsService,

    /// <summary>The composition root's name for the installed Windows Service.</summary>
    Production = WindowsService,

    /// <summary>Running from a console (development).</summary>
    DevConsole,
}
