/*
 * Request and response records for network evidence; the request carries RecentLimit (default
 * 100), and the response wraps one snapshot.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace LanteLin.Contracts
{
    public sealed record GetNetworkEvidenceRequest(int RecentLimit = 100);
    public sealed record GetNetworkEvidenceResponse(NetworkEvidenceSnapshot Snapshot);
}
