/*
 * Contract for an engine that asynchronously scans one file path and returns an EngineScanResult.
 */
namespace LanteLin.Engines.Abstractions;

public interface IScanEngine
{
    string Id { get; }

    string DisplayName { get; }

    bool IsAvailable { get; }

    Task<EngineScanResult> ScanFileAsync(string path, CancellationToken cancellationToken);
}
