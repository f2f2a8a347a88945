/*
 * Gathers scan results in memory: a count of scanned files plus lists of threats and suspicions.
 * Every read and write takes the same lock, so reports and reads from different threads don't
 * overlap.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

public sealed class InMemoryScanSink : IScanResultSink, IThreatSink, ISuspicionSink
{
    private readonly object _gate = new();
    private readonly List<ThreatRecord> _threats = new();
    private readonly List<SuspicionRecord> _suspicions = new();
    private int _filesScanned;

    public int FilesScanned { get { lock (_gate) return _filesScanned; } }
    /// <summary>
    /// Each read returns a copied array, so a list a caller holds does not change when later
    /// reports arrive.
    /// </summary>
    public IReadOnlyList<ThreatRecord> Threats { get { lock (_gate) return _threats.ToArray(); } }
    public IReadOnlyList<SuspicionRecord> Suspicions { get { lock (_gate) return _suspicions.ToArray(); } }

    public void ReportFileScanned(ScanFileResult result)
    {
        lock (_gate) _filesScanned++;
    }

    public void ReportThreat(ThreatRecord threat)
    {
        lock (_gate) _threats.Add(threat);
    }

    public void ReportSuspicion(SuspicionRecord suspicion)
    {
        lock (_gate) _suspicions.Add(suspicion);
    }
}
