namespace LanteLin.Engines.Yara;

/// <summary>
/// Outcome of a native rule compile attempt.
/// </summary>
public enum NativeCompileStatus
{
    /// <summary>Native compile not attempted.</summary>
    NotAttempted,

    /// <summary>Rule compiled cleanly.</summary>
    Compiled,

    /// <summary>libyara.dll is not loaded; rule text was not compiled.</summary>
    Unavailable,

    /// <summary>The compile produced 1+ errors (returned 1+).</summary>
    CompileError,

    /// <summary>libyara.dll was present but an import/marshal step failed.</summary>
    LoadFailed,
}

public sealed record NativeCompileResult(
    NativeCompileStatus Status,
    int           ErrorCount,
    NativeLibState       NativeState,
    string        Message)
{
    /// <summary>
    /// Only Compiled counts as success; Unavailable, CompileError and LoadFailed are all failures.
    /// </summary>
    public bool Success => Status == NativeCompileStatus.Compiled;

    public static NativeCompileResult Unavailable(NativeLibState state, string message) =>
        new(NativeCompileStatus.Unavailable, 0, state, message);
}

/// <summary>
/// Native rule compile against the probed <c>libyara.dll</c>: yr_initialize,
/// yr_compiler_create, yr_compiler_add_string, yr_compiler_get_rules, then tear down.
/// Load policy (lock descriptor, path and SHA256 check) is delegated to
/// <see cref="NativeLibyaraProbe"/>.
/// </summary>
public static class NativeLibyaraCompiler
{
    /// <summary>
    /// Compiles <paramref name="ruleText"/> through libyara. Returns
    /// <see cref="NativeCompileStatus.Unavailable"/> if the lock is missing, the
    /// library fails authenticity, or it is absent; load and compile failures are
    /// reported as a status, never a fake success. The optional <paramref name="configuration"/> only
    /// relocates/renames the binary; it can never widen policy.
    /// </summary>
    public static NativeCompileResult CompileString(string ruleText, NativeLibyaraConfiguration? configuration = null)
    {
        if (ruleText is null)
        {
            throw new ArgumentNullException(nameof(ruleText));
        }

        configuration ??= NativeLibyaraConfiguration.Default;
        var probe = NativeLibyaraProbe.Probe(configuration);
        // Both checks are needed, because Present is the only state that carries a path and a null
        // path must never reach Load.
        if (probe.State != NativeLibState.Present || probe.DllPath is null)
        {
            return NativeCompileResult.Unavailable(probe.State, $"native libyara not loaded: {probe.Message}");
        }

        NativeLibyaraModule module;
        try
        {
            module = NativeLibyaraModule.Load(probe.DllPath);
        }
        catch (Exception ex)
        {
            // If loading or binding fails there is nothing to dispose, so this returns before the
            // try/finally that frees the module.
            return new NativeCompileResult(NativeCompileStatus.LoadFailed, 0, probe.State, $"load failed: {ex.Message}");
        }

        try
        {
            return Compile(module, ruleText, probe.State);
        }
        catch (Exception ex)
        {
            return new NativeCompileResult(NativeCompileStatus.LoadFailed, 0, probe.State, $"native compile threw: {ex.Message}");
        }
        finally
        {
            // The library is freed after every attempt, so each call probes, hashes and loads it
            // again.
            module.Dispose();
        }
    }

    private static NativeCompileResult Compile(NativeLibyaraModule module, string ruleText, NativeLibState state)
    {
        // Initialization must succeed before any compiler call; if it fails, finalize is skipped
        // because nothing was set up.
        var rc = module.Initialize();
        if (rc != NativeLibyaraModule.ErrorSuccess)
        {
            return new NativeCompileResult(NativeCompileStatus.LoadFailed, 0, state, $"yr_initialize failed ({rc})");
        }

        try
        {
            rc = module.CompilerCreate(out var compiler);
            if (rc != NativeLibyaraModule.ErrorSuccess || compiler == IntPtr.Zero)
            {
                return new NativeCompileResult(NativeCompileStatus.LoadFailed, 0, state, $"yr_compiler_create failed ({rc})");
            }

            try
            {
                var errors = module.CompilerAddString(compiler, ruleText, ns: null);
                // Any positive count is a compile error and stops here. The compiler is still
                // destroyed by the finally below.
                if (errors > 0)
                {
                    return new NativeCompileResult(NativeCompileStatus.CompileError, errors, state, $"rule had {errors} compile error(s)");
                }

                rc = module.CompilerGetRules(compiler, out var rules);
                if (rc != NativeLibyaraModule.ErrorSuccess || rules == IntPtr.Zero)
                {
                    // The error count is set to 1 because the add-string step reported none, so
                    // the failure is a single get-rules failure.
                    return new NativeCompileResult(NativeCompileStatus.CompileError, 1, state, $"yr_compiler_get_rules failed ({rc})");
                }

                // The compiled rules are only proof that compilation succeeded; they are freed at
                // once and never returned.
                module.RulesDestroy(rules);
                return new NativeCompileResult(NativeCompileStatus.Compiled, 0, state, "rule compiled");
            }
            finally
            {
                module.CompilerDestroy(compiler);
            }
        }
        finally
        {
            // Finalize runs last, after the compiler is destroyed, so teardown happens in the
            // reverse order of setup.
            module.FinalizeYara();
        }
    }
}
