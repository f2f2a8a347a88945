/*
 * Maps engine settings, reachability and a free-text supervisor status to one fixed display phase
 * string, testing conditions in priority order.
 */
namespace LanteLin.Engines.ClamAv;

public static class ClamAvEnginePhase
{
    public const string Disabled               = "Disabled";
    public const string Ready                  = "Ready";
    public const string Starting               = "Starting engine";
    public const string DownloadingDefinitions = "Downloading definitions";
    public const string DefinitionsOutdated    = "Definitions outdated";
    public const string DefinitionsUnavailable = "Definitions unavailable";
    public const string Offline                = "Engine offline";

    public static string Describe(bool enabled, bool reachable, string supervisorStatus, bool definitionsOutdated = false, bool initializing = false)
    {
        if (!enabled) return Disabled;
        // Reachability outranks any supervisor status, and outdated definitions only downgrade an
        // engine that is reachable.
        if (reachable) return definitionsOutdated ? DefinitionsOutdated : Ready;
        var status = (supervisorStatus ?? string.Empty).ToLowerInvariant();
        if (status.Contains("downloading")) return DownloadingDefinitions;
        if (status.Contains("database"))    return DefinitionsUnavailable;
        // A running or restarting status means Starting only while initializing; otherwise it
        // falls to Offline, as do null and unrecognised statuses.
        if ((status.Contains("running") || status.Contains("restarting")) && initializing) return Starting;
        return Offline;
    }
}
