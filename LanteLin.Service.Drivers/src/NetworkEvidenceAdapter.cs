using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Network evidence contributor for the IDS rules: each collected connection becomes one
/// "Network" item of kind <c>Connection.Outbound</c> / <c>Connection.Inbound</c>, subject
/// <c>pid:{n}</c>, with remote / remotePort / localPort attributes. With
/// <c>allowUserModeFallback</c> the source stays available without the driver (user-mode TCP
/// table); otherwise it is available only while the driver is. Never throws.
/// </summary>
public sealed class NetworkEvidenceAdapter : IEvidenceSource
{
    private readonly INetworkEvidenceService _service;
    private readonly int _maxPerCollect;
    private readonly bool _allowUserModeFallback;

    public NetworkEvidenceAdapter(INetworkEvidenceService service, int maxPerCollect = 256, bool allowUserModeFallback = true)
    {
        _service = service;
        _maxPerCollect = maxPerCollect;
        _allowUserModeFallback = allowUserModeFallback;
    }

    public string Name => "Network";

    public bool IsAvailable
    {
        get
        {
            try { return _allowUserModeFallback || _service.IsAvailable; }
            catch { return false; }
        }
    }

    public IReadOnlyList<EvidenceItem> Collect()
    {
        try
        {
            if (!IsAvailable) return Array.Empty<EvidenceItem>();
            return _service.CollectConnections(_maxPerCollect).Select(c =>
            {
                string kind = "Connection." + c.Direction;
                return new EvidenceItem(
                    EvidenceId: $"Network:{kind}:{c.Sequence}",
                    Source: "Network",
                    Kind: kind,
                    Subject: $"pid:{c.ProcessId}",
                    TimestampUtc: c.ObservedUtc,
                    Confidence: DetectionConfidence.Low,
                    Attributes: new Dictionary<string, string>
                    {
                        ["remote"] = $"{c.RemoteAddress}:{c.RemotePort}",
                        ["remotePort"] = c.RemotePort.ToString(),
                        ["localPort"] = c.LocalPort.ToString(),
                        ["protocol"] = c.Protocol,
                        ["process"] = c.ProcessName,
                    });
            }).ToList();
        }
        catch
        {
            return Array.Empty<EvidenceItem>();
        }
    }
}
