namespace LanteLin.Contracts;

/// <summary>Shell colour theme; OperatingSystem is the client's name for System (follow the OS).</summary>
public enum ThemeMode
{
    System,

    OperatingSystem = System,
}

/// <summary>
/// Installation/run state of the Windows service. The client's display names are aliases of the service's
/// states (InBackgroundNotInstalled: the service answers but is not installed, i.e. runs in the background).
/// </summary>
public enum ServiceStateDto
{
    Unknown,
    NotInstalled,
    Installed,
    Stopped,
    Running,

    RunningService = Running,
    StoppedService = Stopped,
    InstalledButNotRunning = Installed,
    InBackgroundNotInstalled = NotInstalled,
}

/// <summary>State of the real-time monitor.</summary>
public enum RealtimeMonitoringState
{
    NotRunning,
    Active,
    Degraded,
}
