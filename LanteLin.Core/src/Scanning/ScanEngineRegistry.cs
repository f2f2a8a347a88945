/*
 * Holds a fixed list of verdict engines. The params constructor forwards to the enumerable one,
 * which copies its input with ToArray, so later changes to the source don't reach Engines.
 */
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Scanning;

/// <summary>Aggregates <see cref="IVerdictScanEngine"/> instances for orchestrator consumers.</summary>
public sealed class ScanEngineRegistry
{
    public ScanEngineRegistry(params IVerdictScanEngine[] engines)
        : this((IEnumerable<IVerdictScanEngine>)engines)
    {
    }

    public ScanEngineRegistry(IEnumerable<IVerdictScanEngine> engines)
    {
        ArgumentNullException.ThrowIfNull(engines);
        Engines = engines.ToArray();
    }

    public IReadOnlyList<IVerdictScanEngine> Engines { get; }
}
