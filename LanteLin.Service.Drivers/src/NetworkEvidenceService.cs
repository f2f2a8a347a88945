/*
 * Gathers network connections from the event reader while it reports itself available, and from
 * the user-mode TCP provider otherwise. Each batch is folded into a bounded, newest-first history
 * that snapshots read from, and collection and snapshot share that history under one lock. The
 * command handler collects first and then builds the snapshot, so each response includes the
 * latest batch. Any failure there yields the unavailable snapshot.
 */
using LanteLin.Contracts;
using LanteLin.Core.NetworkEvidence;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Network connection evidence: drains the network component's events when it is
/// present, otherwise reads the established TCP connections from user mode, and keeps the most
/// recent <c>capacity</c> connections for the snapshot. Observe-only; never throws.
/// </summary>
public sealed class NetworkEvidenceService : INetworkEvidenceService, INetworkEvidenceCommandHandler
{
    private readonly INetworkEventReader _reader;
    private readonly UserModeTcpConnectionProvider _userMode;
    private readonly int _capacity;
    private readonly object _lock = new();
    /// <summary>
    /// Newest entry at the front; a linked list lets both ends change in constant time.
    /// </summary>
    private readonly LinkedList<NetworkConnectionInfo> _recent = new();

    public NetworkEvidenceService(INetworkEventReader reader, UserModeTcpConnectionProvider userMode, int capacity = 512)
    {
        _reader = reader;
        _userMode = userMode;
        // At least one entry is kept, so a capacity of 0 or less behaves as 1.
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>
    /// Queries the reader's capability on every read, so availability follows the driver from call
    /// to call.
    /// </summary>
    public bool IsAvailable => _reader.GetCapability().Available;

    public IReadOnlyList<NetworkConnectionInfo> CollectConnections(int max = 256)
    {
        IReadOnlyList<NetworkConnectionInfo> connections;
        try
        {
            // A throw from either source leaves an empty batch, so the history is unchanged and
            // the caller gets an empty list.
            connections = IsAvailable ? _reader.Drain(max) : _userMode.Collect(max);
        }
        catch
        {
            connections = Array.Empty<NetworkConnectionInfo>();
        }
        lock (_lock)
        {
            foreach (var c in connections)
            {
                // Worked example: with capacity 512 and a full history, a batch of 3 is added at
                // the front and pushes the 3 oldest entries off the back.
                _recent.AddFirst(c);
                if (_recent.Count > _capacity) _recent.RemoveLast();
            }
        }
        // The caller gets only this batch, not the history.
        return connections;
    }

    public NetworkEvidenceSnapshot GetSnapshot(int recentLimit = 100)
    {
        NetworkEventCapability capability = _reader.GetCapability();
        List<NetworkConnectionInfo> recent;
        lock (_lock)
        {
            // A negative limit takes nothing.
            recent = _recent.Take(Math.Max(0, recentLimit)).ToList();
        }
        // Distinct remotes are counted by their address:port text, so connections to one host on
        // ports 443 and 80 count as two.
        return new NetworkEvidenceSnapshot(
            capability.Available,
            capability.CalloutMask,
            capability.RegisteredLayers,
            capability.Capacity,
            capability.Queued,
            capability.Dropped,
            capability.TotalSeen,
            recent,
            recent.Select(c => $"{c.RemoteAddress}:{c.RemotePort}").Distinct(StringComparer.Ordinal).Count(),
            recent.Count(c => c.Direction == "Outbound"),
            recent.Count(c => c.Direction == "Inbound"));
    }

    public Task<GetNetworkEvidenceResponse> GetNetworkEvidenceAsync(GetNetworkEvidenceRequest request, CancellationToken cancellationToken)
    {
        NetworkEvidenceSnapshot snapshot;
        try
        {
            // Uses the default collect size of 256 before the snapshot is taken.
            CollectConnections();
            snapshot = GetSnapshot(request.RecentLimit);
        }
        catch
        {
            snapshot = NetworkEvidenceSnapshot.Unavailable;
        }
        return Task.FromResult(new GetNetworkEvidenceResponse(snapshot));
    }
}
