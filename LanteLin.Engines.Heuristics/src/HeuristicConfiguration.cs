namespace LanteLin.Engines.Heuristics;

/// <summary>
/// Thresholds and tuning knobs for the <see cref="HeuristicEvaluator"/>.
/// All entropy/size thresholds are kept here so they can be changed
/// without touching the evaluator.
/// </summary>
public sealed record HeuristicConfiguration
{
    /// <summary>Default thresholds.</summary>
    public static HeuristicConfiguration Default { get; } = new();

    /// <summary>Maximum file size the adapter reads for entropy/text evidence.</summary>
    public long MaxInspectFileSizeBytes { get; init; } = 16L * 1024 * 1024;   // 16 MiB

    /// <summary>
    /// Aggregate score at/above which a scan is surfaced as Suspicious,
    /// provided enough distinct signals matched.
    /// </summary>
    public int SuspiciousScore { get; init; } = 50;

    /// <summary>
    /// Minimum distinct signals required to call the file Suspicious, so that
    /// a single strong signal on its own stays Low.
    /// </summary>
    public int MinSignalsForSuspicious { get; init; } = 2;

    /// <summary>
    /// Shannon entropy (bits/byte) at or above which content is considered
    /// "high entropy" — strong indicator of compressed/encrypted payloads.
    /// </summary>
    public double HighEntropyThreshold { get; init; } = 7.2;   // of 8.0 theoretical max

    /// <summary>Executable extensions that are notable on their own.</summary>
    public IReadOnlyList<string> ExecutableExtensions { get; init; } =
        [".exe", ".scr", ".com", ".pif", ".bat", ".cmd", ".js", ".jse",
         ".vbs", ".vbe", ".wsf", ".ps1", ".hta", ".msi"];

    /// <summary>Benign extensions whose presence before an executable is a classic double-extension lure.</summary>
    public IReadOnlyList<string> DecoyExtensions { get; init; } =
        [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
         ".txt", ".rtf", ".jpg", ".jpeg", ".png", ".gif", ".zip", ".rar"];

    /// <summary>Locations typically written to during malware install — temp/download folders.</summary>
    public IReadOnlyList<string> TempOrDownloadMarkers { get; init; } =
        ["\\temp\\", "\\tmp\\", "\\downloads\\", "\\appdata\\local\\temp\\", "\\windows\\temp\\"];

    /// <summary>Locations associated with startup persistence.</summary>
    public IReadOnlyList<string> StartupLocationMarkers { get; init; } =
        ["\\start menu\\programs\\startup\\", "\\startup\\", "\\currentversion\\run"];

    /// <summary>
    /// Inline script markers combining Office macro behaviour, download
    /// cradles, obfuscation, reflection, and process execution.
    /// </summary>
    public IReadOnlyList<string> SuspiciousScriptKeywords { get; init; } =
    [
        "autoopen", "document_open", "shell(", "wscript.shell", "cmd.exe /c",
        "powershell -enc", "-encodedcommand", "-w hidden", "-windowstyle hidden",
        "invoke-expression", "iex(", "iex (", "frombase64string", "downloadstring",
        "downloadfile", "assembly.load", "createobject(\"wscript", "shellexecute"
    ];
}
