namespace LanteLin.Engines.Abstractions;

/// <summary>
/// Marks an engine meant for development and pipeline tests only; production engine selection leaves it out
/// (<see cref="EngineActivationGate.SelectActiveEngines"/>).
/// </summary>
public interface IDevOnlyScanEngine
{
}
