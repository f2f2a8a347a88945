namespace LanteLin.Engines.Yara;

/// <summary>
/// Status of one native libyara scan (<see cref="NativeScanResult"/>).
/// </summary>
public enum NativeScanStatus
{
    /// <summary>One or more rules matched.</summary>
    Match,

    /// <summary>The scan ran and no rule matched.</summary>
    NoMatch,

    /// <summary>Bad request, compile error or native failure.</summary>
    Error,

    /// <summary>The target cannot be scanned (e.g. too large).</summary>
    Unsupported,

    /// <summary>libyara is not present or not authentic.</summary>
    Unavailable,
}
