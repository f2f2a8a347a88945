namespace LanteLin.Engines.ClamAv;

/// <summary>
/// Where clamd listens (TCPAddr/TCPSocket) and the largest file streamed to it
/// (clamd's StreamMaxLength is written from the same value).
/// </summary>
public sealed record ClamdConfiguration
{
    /// <summary>Loopback on clamd's standard port 3310; 25 MiB is clamd's own stream default.</summary>
    public static ClamdConfiguration Default { get; } = new();

    public string Host { get; init; } = "127.0.0.1";

    public int Port { get; init; } = 3310;

    public long MaxScanSizeBytes { get; init; } = 25L * 1024 * 1024;
}
