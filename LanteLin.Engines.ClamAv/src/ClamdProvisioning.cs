/*
 * Holds the result of path resolution; clamd can be launched only when its executable was found
 * and the database folder holds signature files.
 */
namespace LanteLin.Engines.ClamAv;
public sealed record ClamdProvisioning(
    bool BinariesPresent,
    string? ClamdExePath,
    string? FreshclamExePath,
    bool DatabasePresent,
    string? DatabaseDir,
    string? WorkingDir,
    string? Host,
    int Port,
    string? BaselineDbDir = null)
{
    public bool CanLaunchClamd => BinariesPresent && DatabasePresent && ClamdExePath is not null;
    public bool HasBaselineDb => !string.IsNullOrEmpty(BaselineDbDir);
}
