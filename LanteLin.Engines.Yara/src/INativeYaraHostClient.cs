namespace LanteLin.Engines.Yara;

using LanteLin.Engines.Abstractions;

/// <summary>
/// Drives the native YARA worker process over stdio.
/// </summary>
public interface INativeYaraHostClient : IAsyncDisposable
{
	bool IsRunning { get; }

	Task StartAsync(CancellationToken cancellationToken);

	Task<NativeYaraHostHealth> CheckHealthAsync(CancellationToken cancellationToken);

	Task<string?> GetVersionAsync(CancellationToken cancellationToken);

	Task<EngineOutcome> ScanPlaceholderAsync(string path, CancellationToken cancellationToken);

	Task<NativeCompileResult> CompileAsync(string ruleText, CancellationToken cancellationToken);

	Task<NativeScanResult> ScanFileAsync(string ruleText, string filePath, CancellationToken cancellationToken);

	Task StopAsync(CancellationToken cancellationToken);
}
