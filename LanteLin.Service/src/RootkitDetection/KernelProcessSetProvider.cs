using LanteLin.Contracts;
using LanteLin.Core.Detection;
using LanteLin.Service.Drivers;

namespace LanteLin.Service.RootkitDetection;

/// <summary>
/// The kernel driver's callback-tracked live process set as "ProcessView.Kernel" evidence
/// (subjects <c>pid:{n}</c>). Unavailable while the driver is not loaded.
/// </summary>
public sealed class KernelProcessSetProvider : IEvidenceSource
{
    private readonly IKernelDriverClient _client;

    public KernelProcessSetProvider(IKernelDriverClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public string Name => "KernelProcessSet";

    public bool IsAvailable
    {
        get
        {
            try { return _client.IsDriverAvailable(); }
            catch { return false; }
        }
    }

    public IReadOnlyList<EvidenceItem> Collect()
    {
        try
        {
            var set = _client.GetProcessSet();
            var ts = DateTimeOffset.UtcNow;
            return set.Pids.Select(pid => new EvidenceItem(
                "KernelProcessSet:pid:" + pid, "KernelProcessSet", "ProcessView.Kernel", "pid:" + pid, ts,
                DetectionConfidence.High, new Dictionary<string, string>())).ToArray();
        }
        catch
        {
            return Array.Empty<EvidenceItem>();
        }
    }
}
