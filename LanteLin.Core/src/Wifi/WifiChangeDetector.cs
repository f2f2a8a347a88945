/*
 * Compares two scans by SSID, ignoring case, and returns new, security-weakened and removed
 * networks in that order, then at most one connection change. BySsid builds the lookup for each
 * scan, skipping blank SSIDs. IsWeaker and Rank decide weakening, and any type Rank does not list
 * is left out. The connection check reads the raw lists rather than the lookups.
 */
namespace LanteLin.Core.Wifi;

/// <summary>
/// Compares two network snapshots and reports the differences as <see cref="WifiChange"/> records.
/// Networks are matched by <see cref="WifiNetwork.Ssid"/> (case-insensitive). New and removed
/// networks, security weakening and connection changes are reported.
/// </summary>
public static class WifiChangeDetector
{
    public static IReadOnlyList<WifiChange> Detect(
        IReadOnlyList<WifiNetwork> previous,
        IReadOnlyList<WifiNetwork> current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        var changes = new List<WifiChange>();
        var before = BySsid(previous);
        var after = BySsid(current);

        // New networks (with weakened-security detection).
        foreach (var (ssid, now) in after)
        {
            // Networks missing from the earlier scan are reported as new; networks in both scans
            // are reported only when security drops, so a stronger setting produces nothing.
            if (!before.TryGetValue(ssid, out var prior))
            {
                changes.Add(new WifiChange(WifiChangeType.NewNetwork, now.Ssid, now.Security.ToString()));
            }
            else if (IsWeaker(now.Security, prior.Security))
            {
                changes.Add(new WifiChange(
                    WifiChangeType.SecurityWeakened,
                    now.Ssid,
                    $"{prior.Security} → {now.Security}"));
            }
        }

        // Removed networks.
        foreach (var (ssid, prior) in before)
        {
            if (!after.ContainsKey(ssid))
            {
                changes.Add(new WifiChange(WifiChangeType.RemovedNetwork, prior.Ssid, prior.Security.ToString()));
            }
        }

        // Connected network change.
        var beforeConnected = previous.FirstOrDefault(static n => n.Connected)?.Ssid;
        var afterConnected = current.FirstOrDefault(static n => n.Connected)?.Ssid;
        // Two nulls compare equal, so no entry is added when neither scan has a connected network;
        // "Home" and then "home" also count as no change.
        if (!string.Equals(beforeConnected, afterConnected, StringComparison.OrdinalIgnoreCase))
        {
            var detail = afterConnected is null
                ? $"Disconnected from {beforeConnected}"
                : $"Now connected to {afterConnected}";
            // Records the new SSID, or the old one when the connection was dropped.
            changes.Add(new WifiChange(WifiChangeType.ConnectedChanged, afterConnected ?? beforeConnected ?? string.Empty, detail));
        }

        return changes;
    }

    private static Dictionary<string, WifiNetwork> BySsid(IReadOnlyList<WifiNetwork> networks)
    {
        var dict = new Dictionary<string, WifiNetwork>(StringComparer.OrdinalIgnoreCase);
        foreach (var network in networks)
        {
            if (string.IsNullOrWhiteSpace(network.Ssid))
            {
                continue;
            }

            // TryAdd keeps the first network for each SSID, so a later entry with the same name in
            // any case is ignored.
            dict.TryAdd(network.Ssid, network);
        }

        return dict;
    }

    private static bool IsWeaker(WifiSecurityType now, WifiSecurityType before)
    {
        var nowRank = Rank(now);
        var beforeRank = Rank(before);
        // Example: Wpa2Personal (3) to Wep (1) gives 1 < 3, which is weaker; any pair with an
        // unlisted type (-1) returns false.
        return nowRank >= 0 && beforeRank >= 0 && nowRank < beforeRank;
    }

    /// <summary>
    /// Wpa3Personal and Enterprise share rank 4, so moving between them is not weakening.
    /// </summary>
    private static int Rank(WifiSecurityType s) => s switch
    {
        WifiSecurityType.Open => 0,
        WifiSecurityType.Wep => 1,
        WifiSecurityType.WpaPersonal => 2,
        WifiSecurityType.Wpa2Personal => 3,
        WifiSecurityType.Wpa3Personal or WifiSecurityType.Enterprise => 4,
        _ => -1 // Unknown — never used to fire a weakened change.
    };
}
