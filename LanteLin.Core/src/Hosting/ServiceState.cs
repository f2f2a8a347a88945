namespace LanteLin.Core.Hosting;

/// <summary>Internal state of the Windows Service as seen by the service layer.</summary>
public enum ServiceState
{
    Unknown,

    /// <summary>The watchdog's name for a state that could not be determined.</summary>
    Indeterminate = Unknown,

    NotInstalled,
    Installed,
    Stopped,
    Running,
}
