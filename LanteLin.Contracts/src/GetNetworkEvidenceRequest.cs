/*
 * Immutable data records for network evidence: one record per observed connection, and a snapshot
 * that bundles counters, registered layer names and the recent connections.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace LanteLin.Contracts
{
    /// <summary>
    /// ProcessName is optional and defaults to an empty string, so callers may leave it out.
    /// </summary>
    public sealed record NetworkConnectionInfo(
        ulong Sequence,
        uint ProcessId,
        string Direction,
        string Protocol,
        string IpVersion,
        string LocalAddress,
        int LocalPort,
        string RemoteAddress,
        int RemotePort,
        DateTimeOffset ObservedUtc,
        string ProcessName = "");

    public sealed record NetworkEvidenceSnapshot(
        bool Available,
        uint CalloutMask,
        IReadOnlyList<string> RegisteredLayers,
        uint Capacity,
        uint Queued,
        ulong Dropped,
        ulong TotalSeen,
        IReadOnlyList<NetworkConnectionInfo> Recent,
        int DistinctRemoteEndpoints,
        int OutboundCount,
        int InboundCount)
    {
        /// <summary>
        /// Shared instance with Available false, every counter zero and both lists empty.
        /// </summary>
        public static readonly NetworkEvidenceSnapshot Unavailable = new(
            false, 0, Array.Empty<string>(), 0, 0, 0, 0, Array.Empty<NetworkConnectionInfo>(), 0, 0, 0);
    }
}
