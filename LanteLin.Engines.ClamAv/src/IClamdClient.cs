/*
 * Contract for a clamd client covering ping, version query, health check and stream scanning; a
 * scan result carries an Ok, Found or Error outcome, an optional detection name and the raw reply.
 */
namespace LanteLin.Engines.ClamAv;
public enum ClamdConnectionState { Unknown, Available, Unavailable }
public enum ClamdScanOutcome { Ok, Found, Error }
public sealed record ClamdScanResult(ClamdScanOutcome Outcome, string? DetectionName, string Raw);
public interface IClamdClient
{
    Task<bool> PingAsync(CancellationToken cancellationToken);
    Task<string?> GetVersionAsync(CancellationToken cancellationToken);
    Task<ClamdHealth> CheckHealthAsync(CancellationToken cancellationToken);
    Task<ClamdScanResult> InstreamScanAsync(Stream content, CancellationToken cancellationToken);
}
