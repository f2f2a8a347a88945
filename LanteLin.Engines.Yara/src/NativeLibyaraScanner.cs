using System.Runtime.InteropServices;

namespace LanteLin.Engines.Yara;

/// <summary>
/// Result of a native libyara scan.
/// </summary>
public sealed record NativeScanResult(
	NativeScanStatus Status,
	int MatchCount,
	NativeLibState NativeState,
	string Message);

/// <summary>
/// Minimal libyara payload scanner.
///
/// <b>Strictly private</b>: only <c>LanteLin.Engines.Yara</c> may reference this class.
/// Scans a single file with a single rule text.
/// </summary>
public static class NativeLibyaraScanner
{
	/// <summary>Reads at most this many bytes per scan (defense against memory exhaustion).</summary>
	public const long MaxScanBytes = 64L * 1024 * 1024; // 64 MiB

	/// <summary>Per-scan libyara timeout (seconds).</summary>
	private const int ScanTimeoutSeconds = 30;

	// libyara callback message codes we care about.
	private const int CallbackMsgRuleMatching = 1;
	private const int CallbackContinue = 0;

	/// <summary>
	/// Compiles <paramref name="ruleText"/> and scans <paramref name="filePath"/> with the
	/// private libyara plugin located via the lock (default configuration overridable).
	/// Never throws — failures become <see cref="NativeScanStatus.Error"/> /
	/// <see cref="NativeScanStatus.Unsupported"/> / <see cref="NativeScanStatus.Unavailable"/>.
	/// </summary>
	public static NativeScanResult ScanFile(string ruleText, string filePath, NativeLibyaraConfiguration? configuration = null)
	{
		// All argument and file checks run before the probe, so a bad request never touches the
		// native library and reports NativeLibState.Unknown.
		if (string.IsNullOrWhiteSpace(ruleText))
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, NativeLibState.Unknown, "empty rule");
		}

		if (string.IsNullOrWhiteSpace(filePath))
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, NativeLibState.Unknown, "empty target path");
		}

		// A path that names a directory is rejected explicitly before the file check.
		if (Directory.Exists(filePath))
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, NativeLibState.Unknown, "directory scan is not allowed");
		}

		if (!File.Exists(filePath))
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, NativeLibState.Unknown, "target file not found");
		}

		long size;
		try
		{
			size = new FileInfo(filePath).Length;
		}
		catch (Exception ex)
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, NativeLibState.Unknown, "cannot stat target: " + ex.Message);
		}

		// The size limit is checked before reading, because the scan later reads the entire file
		// into one array; for example a 65 MiB file exceeds the 67,108,864 byte limit and becomes
		// Unsupported.
		if (size > MaxScanBytes)
		{
			return new NativeScanResult(
				NativeScanStatus.Unsupported,
				0,
				NativeLibState.Unknown,
				$"file too large ({size} bytes > {MaxScanBytes})");
		}

		configuration ??= NativeLibyaraConfiguration.Default;
		var probe = NativeLibyaraProbe.Probe(configuration);
		// A null DllPath is treated like a failed probe so the load below always gets a path.
		if (probe.State != NativeLibState.Present || probe.DllPath is null)
		{
			return new NativeScanResult(
				NativeScanStatus.Unavailable, 0, probe.State,
				"native libyara not loaded: " + probe.Message);
		}

		NativeLibyaraModule module;
		try
		{
			module = NativeLibyaraModule.Load(probe.DllPath);
		}
		catch (Exception ex)
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, probe.State, "load failed: " + ex.Message);
		}

		// The module is disposed only after Scan has returned, so every native teardown call in
		// Scan runs while the library is still loaded.
		using (module)
		{
			try
			{
				return Scan(module, ruleText, filePath, probe.State);
			}
			catch (Exception ex)
			{
				return new NativeScanResult(
					NativeScanStatus.Error, 0, probe.State, "native scan threw: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Native call sequence:
	///   yr_initialize
	///   yr_compiler_create(out)
	///   yr_compiler_add_string(compiler, rules, NULL)   (errors>0 → Error)
	///   yr_compiler_get_rules(compiler, out)
	///   yr_rules_scan_mem(rules, pinned buffer, size, SCAN_FLAGS_NONE, cb, NULL, timeout)
	///   yr_rules_destroy
	///   yr_compiler_destroy
	///   yr_finalize
	/// Every successful init() in this method has a matching finalize() in a finally.
	/// </summary>
	private static NativeScanResult Scan(
		NativeLibyaraModule module,
		string ruleText,
		string filePath,
		NativeLibState state)
	{
		// A failed initialize returns before the try, so finalize is called only after a
		// successful initialize.
		var init = module.Initialize();
		if (init != 0)
		{
			return new NativeScanResult(
				NativeScanStatus.Error, 0, state, $"yr_initialize failed ({init})");
		}

		try
		{
			int compilerInit = module.CompilerCreate(out var compiler);
			if (compilerInit != 0 || compiler == IntPtr.Zero)
			{
				return new NativeScanResult(
					NativeScanStatus.Error, 0, state, $"yr_compiler_create failed ({compilerInit})");
			}

			IntPtr rules = IntPtr.Zero;
			try
			{
				// A positive return is the number of compile errors and is reported in MatchCount
				// for that Error result.
				int errors = module.CompilerAddString(compiler, ruleText, null);
				if (errors > 0)
				{
					return new NativeScanResult(
						NativeScanStatus.Error, errors, state,
						$"rule had {errors} compile error(s)");
				}

				compilerInit = module.CompilerGetRules(compiler, out rules);
				if (compilerInit != 0 || rules == IntPtr.Zero)
				{
					return new NativeScanResult(
						NativeScanStatus.Error, 0, state,
						$"yr_compiler_get_rules failed ({compilerInit})");
				}

				// Read + pin the whole target so native code can reach it.
				byte[] bytes = File.ReadAllBytes(filePath);
				int matchCount = 0;

				// The callback only counts rule-matching messages and always asks the engine to
				// continue, so every matching rule is counted.
				YrScanCallback callback = (_, message, _, _) =>
				{
					if (message == CallbackMsgRuleMatching)
					{
						matchCount++;
					}

					return CallbackContinue;
				};

				// The array is pinned so the garbage collector cannot move it while native code
				// reads from its address.
				var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					int scan = module.RulesScanMem(
						rules,
						pin.AddrOfPinnedObject(),
						(nuint)bytes.Length,
						0,
						Marshal.GetFunctionPointerForDelegate(callback),
						IntPtr.Zero,
						ScanTimeoutSeconds);

					// Keep the delegate alive for the whole duration of the call.
					GC.KeepAlive(callback);

					if (scan != 0)
					{
						return new NativeScanResult(
							NativeScanStatus.Error, matchCount, state,
							$"yr_rules_scan_mem failed ({scan})");
					}

					return matchCount > 0
						? new NativeScanResult(
							NativeScanStatus.Match, matchCount, state,
							$"{matchCount} rule(s) matched")
						: new NativeScanResult(
							NativeScanStatus.NoMatch, 0, state, "no rules matched");
				}
				finally
				{
					pin.Free();
				}
			}
			finally
			{
				// Rules are destroyed before the compiler that produced them, and only if they
				// were obtained.
				if (rules != IntPtr.Zero)
				{
					module.RulesDestroy(rules);
				}

				module.CompilerDestroy(compiler);
			}
		}
		finally
		{
			module.FinalizeYara();
		}
	}

	/// <summary>
	/// The native engine calls back with the cdecl convention, so the delegate must be marshalled
	/// to match.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate int YrScanCallback(nint context, int message, nint messageData, nint userData);
}
