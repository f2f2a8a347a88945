/*
 * Loads a native library from an absolute path and binds eight exports to Cdecl delegates up
 * front, so a library lacking any of them fails at Load rather than at first call. The wrapper
 * methods forward straight to those delegates and return raw native results, which callers compare
 * against ErrorSuccess. The delegates point into the loaded image, so they are usable only until
 * Dispose frees the handle.
 */
using System.Runtime.InteropServices;

namespace LanteLin.Engines.Yara;

/// <summary>
/// Direct binding to the libyara C API (<c>libyara.dll</c>); no third-party
/// wrapper is used. The exports are bound through <see cref="NativeLibrary"/> so the
/// path is the one resolved and verified by <see cref="NativeLibyaraProbe"/>.
/// </summary>
internal sealed class NativeLibyaraModule : IDisposable
{
    /// <summary>
    /// A zero return code means success for the exports that return a status.
    /// </summary>
    internal const int ErrorSuccess = 0;

    /// <summary>
    /// Owned by this instance and released once, in Dispose.
    /// </summary>
    private readonly IntPtr _handle;

    private readonly YrInitialize _initialize;
    private readonly YrFinalize _finalize;
    private readonly YrCompilerCreate _compilerCreate;
    private readonly YrCompilerDestroy _compilerDestroy;
    private readonly YrCompilerAddString _compilerAddString;
    private readonly YrCompilerGetRules _compilerGetRules;
    private readonly YrRulesDestroy _rulesDestroy;
    private readonly YrRulesScanMem _rulesScanMem;

    private bool _disposed;

    /// <summary>
    /// Each Bind fails through NativeLibrary.GetExport when the export is absent, so the
    /// constructor throws partway through.
    /// </summary>
    private NativeLibyaraModule(IntPtr handle)
    {
        _handle = handle;
        _initialize = Bind<YrInitialize>("yr_initialize");
        _finalize = Bind<YrFinalize>("yr_finalize");
        _compilerCreate = Bind<YrCompilerCreate>("yr_compiler_create");
        _compilerDestroy = Bind<YrCompilerDestroy>("yr_compiler_destroy");
        _compilerAddString = Bind<YrCompilerAddString>("yr_compiler_add_string");
        _compilerGetRules = Bind<YrCompilerGetRules>("yr_compiler_get_rules");
        _rulesDestroy = Bind<YrRulesDestroy>("yr_rules_destroy");
        _rulesScanMem = Bind<YrRulesScanMem>("yr_rules_scan_mem");
    }

    public static NativeLibyaraModule Load(string fullDllPath)
    {
        // Requiring a fully qualified path keeps NativeLibrary.Load from resolving the library by
        // name through the search order.
        if (string.IsNullOrWhiteSpace(fullDllPath) || !Path.IsPathFullyQualified(fullDllPath))
        {
            throw new ArgumentException("libyara path must be absolute", nameof(fullDllPath));
        }

        var handle = NativeLibrary.Load(fullDllPath);
        try
        {
            return new NativeLibyaraModule(handle);
        }
        catch
        {
            // Frees the handle when binding fails, so a failed Load leaves the library unloaded;
            // the original exception still propagates.
            NativeLibrary.Free(handle);
            throw;
        }
    }

    /// <summary>
    /// The delegate type T must match the native export's signature exactly, because the pointer is
    /// called without further checks.
    /// </summary>
    private T Bind<T>(string export) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_handle, export));

    public int Initialize() => _initialize();

    public int FinalizeYara() => _finalize();

    public int CompilerCreate(out IntPtr compiler) => _compilerCreate(out compiler);

    public void CompilerDestroy(IntPtr compiler) => _compilerDestroy(compiler);

    /// <summary>
    /// Returns the number of compile errors rather than a status code; a null namespace is passed
    /// as a null pointer.
    /// </summary>
    public int CompilerAddString(IntPtr compiler, string rulesString, string? ns) =>
        _compilerAddString(compiler, rulesString, ns);

    /// <summary>
    /// The rules pointer is meaningful only when the result equals ErrorSuccess, and the caller
    /// must release it with RulesDestroy.
    /// </summary>
    public int CompilerGetRules(IntPtr compiler, out IntPtr rules) => _compilerGetRules(compiler, out rules);

    public void RulesDestroy(IntPtr rules) => _rulesDestroy(rules);

    public int RulesScanMem(
        IntPtr rules,
        IntPtr buffer,
        UIntPtr bufferSize,
        int flags,
        IntPtr callback,
        IntPtr userData,
        int timeoutSeconds) =>
        _rulesScanMem(rules, buffer, bufferSize, flags, callback, userData, timeoutSeconds);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the handle is freed, so repeated Dispose calls return early and
        // never free it twice.
        _disposed = true;
        if (_handle != IntPtr.Zero)
        {
            NativeLibrary.Free(_handle);
        }
    }

    /// <summary>
    /// Cdecl matches the calling convention of the C exports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int YrInitialize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int YrFinalize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int YrCompilerCreate(out IntPtr compiler);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void YrCompilerDestroy(IntPtr compiler);

    /// <summary>
    /// LPUTF8Str converts the managed strings to null-terminated UTF-8 for the duration of the
    /// call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int YrCompilerAddString(
        IntPtr compiler,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string rulesString,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? ns);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int YrCompilerGetRules(IntPtr compiler, out IntPtr rules);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void YrRulesDestroy(IntPtr rules);

    /// <summary>
    /// bufferSize is UIntPtr so it matches the pointer-sized native length parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int YrRulesScanMem(
        IntPtr rules,
        IntPtr buffer,
        UIntPtr bufferSize,
        int flags,
        IntPtr callback,
        IntPtr userData,
        int timeoutSeconds);
}
