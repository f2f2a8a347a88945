/*
 * Turns drained kernel events into evidence items for detection fusion. Availability asks the
 * reader for its capability, and collection drains the reader once. Each process-create, unsigned
 * image-load or registry event maps to at most one item, while exits and unknown kinds add
 * nothing. Reader exceptions in both members are swallowed.
 */
using LanteLin.Contracts;
using LanteLin.Core.Detection;
using LanteLin.Core.KernelEvidence;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Production Kernel evidence contributor: drains the bounded buffer the
/// driver has already populated (no scans, no new kernel work) and emits normalized
/// evidence for the detection fusion layer. Never throws — a failing reader yields no
/// evidence and the service/UI still contribute. Subjects are <c>pid:{n}</c> of the
/// event's own PID (no kernel→user PID correlation).
/// </summary>
public sealed class KernelEvidenceAdapter : IEvidenceSource
{
    private readonly IKernelEventReader _reader;

    public KernelEvidenceAdapter(IKernelEventReader reader)
    {
        _reader = reader;
    }

    public string Name => "Kernel";

    public bool IsAvailable
    {
        get
        {
            try
            {
                return _reader.GetCapability().Available;
            }
            catch
            {
                return false;
            }
        }
    }

    public IReadOnlyList<EvidenceItem> Collect()
    {
        // One timestamp is taken before the drain and shared by every item in the batch, so items
        // carry collection time rather than the event's own time.
        DateTimeOffset ts = DateTimeOffset.UtcNow;
        var items = new List<EvidenceItem>();
        try
        {
            IReadOnlyList<KernelSecurityEvent> events = _reader.Drain();
            foreach (KernelSecurityEvent e in events)
            {
                string subject = $"pid:{e.ProcessId}";
                switch (e.Kind)
                {
                    case KernelEventKind.ProcessCreate:
                        items.Add(Ev("ProcessCreate", subject, ts, DetectionConfidence.Low,
                            new() { ["ppid"] = e.ParentProcessId.ToString() }));
                        break;
                    case KernelEventKind.ImageLoad:
                    {
                        KernelImageEvidence img = KernelImageEvidence.Decode(e.Flags);
                        // Signed loads and loads without signature information emit nothing. For
                        // example, flags 0x3 decode as system mode with info available and not
                        // signed, which gives High confidence.
                        if (img.SignatureInfoAvailable && !img.Signed)
                        {
                            DetectionConfidence conf = img.SystemModeImage
                                ? DetectionConfidence.High
                                : DetectionConfidence.Medium;
                            items.Add(Ev("ImageLoad.Unsigned", subject, ts, conf,
                                new()
                                {
                                    ["systemMode"] = img.SystemModeImage.ToString(),
                                    ["sigLevel"] = img.SignatureLevel.ToString(),
                                }));
                        }
                        break;
                    }
                    case KernelEventKind.RegistryOp:
                        items.Add(Ev("RegistryWrite", subject, ts, DetectionConfidence.Low,
                            new() { ["op"] = KernelRegistryEvidence.OperationName(e.Flags) }));
                        break;
                }
            }
        }
        catch
        {
        }

        // Items added before an exception partway through the loop are still returned.
        return items;
    }

    /// <summary>
    /// The id is built as source, kind and subject, for example "Kernel:ProcessCreate:pid:42". Two
    /// events of the same kind for the same PID in one batch therefore get equal ids.
    /// </summary>
    private static EvidenceItem Ev(
        string kind,
        string subject,
        DateTimeOffset ts,
        DetectionConfidence confidence,
        Dictionary<string, string> attrs)
        => new(
            EvidenceId: "Kernel:" + kind + ":" + subject,
            Source: "Kernel",
            Kind: kind,
            Subject: subject,
            TimestampUtc: ts,
            Confidence: confidence,
            Attributes: attrs);
}
