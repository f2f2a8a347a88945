namespace LanteLin.Engines.Yara;

/// <summary>
/// Commands the native YARA worker answers (<see cref="NativeYaraRequest.Command"/>).
/// </summary>
public enum NativeYaraCommand
{
    Health,
    Version,
    Scan,
    Compile,
    ScanFile,
    Shutdown,
}

/// <summary>Payload of <see cref="NativeYaraCommand.Compile"/>.</summary>
public sealed record NativeYaraCompileRequest(string RuleText);

/// <summary>Payload of <see cref="NativeYaraCommand.ScanFile"/>.</summary>
public sealed record NativeYaraScanFileRequest(string RuleText, string FilePath);
