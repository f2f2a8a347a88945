namespace LanteLin.Engines.Abstractions;

public static class EngineActivationGate
{
    /// <summary>
    /// Returns the active subset of <paramref name="engines"/>. When
    /// <paramref name="includeDevEngines"/> is true, the given list is returned as is. When false,
    /// a new array is returned with engines tagged with <see cref="IDevOnlyScanEngine"/> removed.
    /// </summary>
    public static IReadOnlyList<IScanEngine> SelectActiveEngines(
        IReadOnlyList<IScanEngine> engines,
        bool includeDevEngines)
    {
        ArgumentNullException.ThrowIfNull(engines);
        if (includeDevEngines)
        {
            // The caller's list comes back unchanged, so later changes to that list show up in the
            // result too.
            return engines;
        }

        // ToArray takes a snapshot, and an empty input gives an empty array, never null.
        return engines.Where(e => e is not IDevOnlyScanEngine).ToArray();
    }
}
