/*
 * Contract for an engine that returns a full EngineVerdict per file path and exposes a Priority.
 */
namespace LanteLin.Engines.Abstractions;

public interface IVerdictScanEngine
{
    string Id { get; }

    string DisplayName { get; }

    int Priority { get; }

    Task<EngineVerdict> ScanForVerdictAsync(string path, CancellationToken cancellationToken);
}
