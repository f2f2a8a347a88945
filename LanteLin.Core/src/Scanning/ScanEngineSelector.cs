/*
 * Builds an engine registry from on/off flags. Each enabled engine that was supplied is added in a
 * fixed order: ClamAV, YARA, native YARA, heuristics, AMSI. The fake engine is used only when
 * nothing ends up selected and dev engines are allowed.
 */
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Scanning;

public sealed record ScanEngineSelection(
    bool EnableClamAv,
    bool EnableYara,
    bool EnableNativeYara = false,
    bool EnableHeuristics = false,
    bool EnableAmsi = false);

public static class ScanEngineSelector
{
    public static ScanEngineRegistry Build(
        ScanEngineSelection selection,
        IVerdictScanEngine fakeEngine,
        IVerdictScanEngine clamAvEngine,
        IVerdictScanEngine yaraEngine,
        IVerdictScanEngine? nativeYaraEngine = null,
        IVerdictScanEngine? heuristicEngine = null,
        IVerdictScanEngine? amsiEngine = null,
        bool includeDevEngines = false)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(fakeEngine);
        ArgumentNullException.ThrowIfNull(clamAvEngine);
        ArgumentNullException.ThrowIfNull(yaraEngine);

        var engines = new List<IVerdictScanEngine>();
        if (selection.EnableClamAv) engines.Add(clamAvEngine);
        if (selection.EnableYara) engines.Add(yaraEngine);
        // An optional engine is skipped when its flag is set but no instance was passed; for
        // example, EnableAmsi=true with amsiEngine=null adds nothing.
        if (selection.EnableNativeYara && nativeYaraEngine != null) engines.Add(nativeYaraEngine);
        if (selection.EnableHeuristics && heuristicEngine != null) engines.Add(heuristicEngine);
        if (selection.EnableAmsi && amsiEngine != null) engines.Add(amsiEngine);

        // With every flag false and includeDevEngines false, the returned registry is empty.
        if (engines.Count == 0 && includeDevEngines)
            engines.Add(fakeEngine);

        return new ScanEngineRegistry(engines);
    }
}
