namespace LanteLin.Engines.Amsi;

public enum AmsiState
{
    Available,
    Unavailable,
}

public sealed record AmsiHealth(AmsiState State, string Message);

public enum AmsiScanOutcome
{
    Clean,
    Detected,
    BlockedByAdmin,
    Unavailable,
    Error,
}

/// <summary>
/// RawResult is the AMSI_RESULT value (0 when no scan ran).
/// </summary>
public sealed record AmsiScanResult(AmsiScanOutcome Outcome, int RawResult, string Message);

/// <summary>
/// The Windows Antimalware Scan Interface as a consumer sees it: whether it can be used, and
/// one buffer scanned at a time with the registered antimalware provider.
/// </summary>
public interface IAmsiScanner
{
    AmsiHealth Health { get; }

    AmsiScanResult ScanBuffer(byte[] content, string contentName);
}
