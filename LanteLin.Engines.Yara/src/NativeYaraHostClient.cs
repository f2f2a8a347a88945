/*
 * Runs the YARA worker as a child process and exchanges framed JSON requests and replies with it
 * over redirected stdin and stdout. StartAsync must run before any command, because SendAsync
 * throws while no process or streams are held. Each public command wraps SendAsync and turns
 * failures into an Unavailable, null or Error result, but rethrows when the caller's own token was
 * cancelled. SendAsync lets one exchange at a time use the pipes, and it replaces the worker when
 * a command times out. StopAsync asks the worker to shut down, then kills it if needed and clears
 * the shared state.
 */
namespace LanteLin.Engines.Yara;

using System.Diagnostics;
using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

/// <summary>
/// Client that spawns the opaque native YARA worker and talks length-prefixed
/// JSON over stdio. Holds no native handles.
/// </summary>
public sealed class NativeYaraHostClient : INativeYaraHostClient, IAsyncDisposable
{
	private readonly string _hostExePath;
	private readonly IReadOnlyDictionary<string, string>? _extraEnvironment;
	private readonly TimeSpan _commandTimeout;
	private Process? _process;
	private Stream? _stdin;
	private Stream? _stdout;
	/// <summary>
	/// Lets only one request and reply pair use the shared pipes at a time, so replies cannot be
	/// read by the wrong caller.
	/// </summary>
	private readonly SemaphoreSlim _mutex = new(1, 1);

	public NativeYaraHostClient(
		string hostExePath,
		IReadOnlyDictionary<string, string>? extraEnvironment = null,
		TimeSpan? commandTimeout = null)
	{
		_hostExePath = hostExePath ?? throw new ArgumentNullException(nameof(hostExePath));
		_extraEnvironment = extraEnvironment;
		// Used as a per-command limit covering both the write and the read of one exchange.
		_commandTimeout = commandTimeout ?? TimeSpan.FromSeconds(5);
	}

	public bool IsRunning => _process is { HasExited: false };

	public Task StartAsync(CancellationToken cancellationToken)
	{
		// Does nothing while a process object is held; only StopAsync or the timeout path in
		// SendAsync clears it.
		if (_process is not null)
		{
			return Task.CompletedTask;
		}

		var startInfo = new ProcessStartInfo
		{
			FileName = _hostExePath,
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			CreateNoWindow = true
		};

		if (_extraEnvironment is not null)
		{
			foreach (var kv in _extraEnvironment)
			{
				// An extra variable replaces any inherited variable with the same key.
				startInfo.Environment[kv.Key] = kv.Value;
			}
		}

		var p = Process.Start(startInfo)
			?? throw new InvalidOperationException("Failed to start native YARA host: " + _hostExePath);
		_process = p;
		// Base streams are kept so IpcFraming works on raw bytes instead of the text reader and
		// writer.
		_stdin = p.StandardInput.BaseStream;
		_stdout = p.StandardOutput.BaseStream;
		return Task.CompletedTask;
	}

	public async Task<NativeYaraHostHealth> CheckHealthAsync(CancellationToken cancellationToken)
	{
		try
		{
			var response = await SendAsync(
				new NativeYaraRequest(NativeYaraCommand.Health, null),
				cancellationToken).ConfigureAwait(false);
			if (!response.Success || response.PayloadJson is null)
			{
				// The worker's error text is used when present; otherwise a fixed reason is given.
				return NativeYaraHostHealth.Unavailable(response.Error ?? "no health payload");
			}

			var info = IpcJson.Deserialize<NativeYaraHostInfo>(response.PayloadJson);
			return new NativeYaraHostHealth(
				NativeYaraHostState.Available,
				info.HostVersion,
				info.ExpectedLibYaraVersion,
				info.LoadedLibYaraVersion,
				info.NativeState,
				info.Message);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// A command timeout also raises OperationCanceledException, but it fails this filter
			// when the caller's token is not cancelled, so it falls to the catch below and becomes
			// Unavailable.
			throw;
		}
		catch (Exception ex)
		{
			return NativeYaraHostHealth.Unavailable(ex.Message);
		}
	}

	public async Task<string?> GetVersionAsync(CancellationToken cancellationToken)
	{
		try
		{
			var response = await SendAsync(
				new NativeYaraRequest(NativeYaraCommand.Version, null),
				cancellationToken).ConfigureAwait(false);
			if (!response.Success || response.PayloadJson is null)
			{
				return null;
			}

			return IpcJson.Deserialize<NativeYaraHostInfo>(response.PayloadJson).HostVersion;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			return null;
		}
	}

	public async Task<EngineOutcome> ScanPlaceholderAsync(string path, CancellationToken cancellationToken)
	{
		try
		{
			await SendAsync(
				new NativeYaraRequest(NativeYaraCommand.Scan, IpcJson.Serialize(path)),
				cancellationToken).ConfigureAwait(false);
			// The reply is ignored; any successful exchange yields NotSupported.
			return EngineOutcome.NotSupported;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			return EngineOutcome.Error;
		}
	}

	public async Task<NativeCompileResult> CompileAsync(string ruleText, CancellationToken cancellationToken)
	{
		try
		{
			var payload = IpcJson.Serialize(new NativeYaraCompileRequest(ruleText));
			var response = await SendAsync(
				new NativeYaraRequest(NativeYaraCommand.Compile, payload),
				cancellationToken).ConfigureAwait(false);
			if (!response.Success || response.PayloadJson is null)
			{
				return NativeCompileResult.Unavailable(NativeLibState.Unknown, response.Error ?? "no compile payload");
			}

			// The worker's payload is trusted to match the NativeCompileResult shape; a mismatch
			// throws and becomes Unavailable below.
			return IpcJson.Deserialize<NativeCompileResult>(response.PayloadJson);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			return NativeCompileResult.Unavailable(NativeLibState.Unknown, ex.Message);
		}
	}

	public async Task<NativeScanResult> ScanFileAsync(string ruleText, string filePath, CancellationToken cancellationToken)
	{
		try
		{
			var payload = IpcJson.Serialize(new NativeYaraScanFileRequest(ruleText, filePath));
			var response = await SendAsync(
				new NativeYaraRequest(NativeYaraCommand.ScanFile, payload),
				cancellationToken).ConfigureAwait(false);
			if (!response.Success || response.PayloadJson is null)
			{
				return new NativeScanResult(NativeScanStatus.Unavailable, 0, NativeLibState.Unknown, response.Error ?? "no scan payload");
			}

			return IpcJson.Deserialize<NativeScanResult>(response.PayloadJson);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			return new NativeScanResult(NativeScanStatus.Unavailable, 0, NativeLibState.Unknown, ex.Message);
		}
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		// The process is copied to a local so the finally block disposes this exact instance.
		var process = _process;
		if (process is null)
		{
			return;
		}

		try
		{
			if (!process.HasExited)
			{
				try
				{
					// Shutdown is sent first so the worker can exit on its own.
					await SendAsync(new NativeYaraRequest(NativeYaraCommand.Shutdown, null), cancellationToken)
						.ConfigureAwait(false);
				}
				catch
				{
					// Best-effort: the worker may already be gone or mid-exit.
				}

				// The worker gets two seconds to exit before its whole process tree is killed.
				using var exitCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
				try
				{
					await process.WaitForExitAsync(exitCts.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					TryKill(process);
				}
			}
		}
		catch
		{
			TryKill(process);
		}
		finally
		{
			process.Dispose();
			// Clearing these fields lets a later StartAsync spawn a fresh worker.
			_process = null;
			_stdin = null;
			_stdout = null;
		}
	}

	private static void TryKill(Process process)
	{
		try
		{
			if (!process.HasExited)
			{
				process.Kill(entireProcessTree: true);
			}
		}
		catch
		{
			// Already exited / inaccessible — best effort only.
		}
	}

	private async Task<NativeYaraResponse> SendAsync(NativeYaraRequest request, CancellationToken cancellationToken)
	{
		if (_process is null || _stdin is null || _stdout is null)
		{
			throw new InvalidOperationException("native YARA host is not started");
		}

		if (_process.HasExited)
		{
			throw new IOException("native YARA host has exited");
		}

		// Captured before waiting on the mutex, so a timeout kills the worker this request was
		// written to.
		var process = _process;
		await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			using var commandCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// With the default, a caller token that has 30 seconds left still cancels this command
			// after 5 seconds.
			commandCts.CancelAfter(_commandTimeout);
			var token = commandCts.Token;

			await IpcFraming.WriteMessageAsync(_stdin, IpcJson.Serialize(request), token).ConfigureAwait(false);
			// A null message means the worker's output stream ended before a reply.
			var payload = await IpcFraming.ReadMessageAsync(_stdout, token).ConfigureAwait(false)
				?? throw new IOException("native YARA host closed the stream");
			return IpcJson.Deserialize<NativeYaraResponse>(payload);
		}
		catch (OperationCanceledException)
		{
			// A reply to this request may still arrive on the pipe, so the worker is replaced
			// rather than letting a later request read it as its own.
			TryKill(process);
			// For Shutdown, no new worker is started and StopAsync's finally disposes the old one.
			// In other cases, the restart happens while the mutex is still held, so the next
			// request waits for the new streams.
			if (request.Command != NativeYaraCommand.Shutdown)
			{
				process.Dispose();
				_process = null;
				await StartAsync(CancellationToken.None).ConfigureAwait(false);
			}
			throw;
		}
		finally
		{
			_mutex.Release();
		}
	}

	public async ValueTask DisposeAsync()
	{
		// StopAsync runs first because it may call SendAsync, which needs the mutex.
		await StopAsync(CancellationToken.None).ConfigureAwait(false);
		_mutex.Dispose();
	}
}
