using System.Net;
using System.Net.NetworkInformation;

namespace LanteLin.Core.NetworkPrevention;

/// <summary>Addresses a block rule must never target, so an operator cannot cut the machine off.</summary>
public interface ISafetyAllowlist
{
    /// <summary>True when <paramref name="remoteAddress"/> must not be blocked; <paramref name="reason"/> says why.</summary>
    bool IsProtected(string remoteAddress, out string reason);
}

/// <summary>
/// The default safety allowlist: loopback and unspecified addresses, the machine's gateways and DNS
/// servers (read live from the network interfaces), and the host's extra entries (bare IPs or
/// CIDRs, e.g. DHCP servers). Anything that is not a literal IP address is refused too, since a
/// rule can only name an exact address.
/// </summary>
public sealed class DefaultSafetyAllowlist : ISafetyAllowlist
{
    private readonly Func<IEnumerable<string>> _extraCidrs;

    public DefaultSafetyAllowlist(Func<IEnumerable<string>>? extraCidrs = null)
    {
        _extraCidrs = extraCidrs ?? (() => Array.Empty<string>());
    }

    public bool IsProtected(string remoteAddress, out string reason)
    {
        if (!IPAddress.TryParse(remoteAddress?.Trim() ?? string.Empty, out var address))
        {
            reason = "Not a literal IP address.";
            return true;
        }
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address)) { reason = "Loopback addresses are never blocked."; return true; }
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            reason = "The unspecified address is never blocked.";
            return true;
        }
        foreach (var (known, what) in GatewaysAndDns())
        {
            if (known.Equals(address)) { reason = $"This is a {what} of this machine; blocking it would cut connectivity."; return true; }
        }
        foreach (var entry in SafeExtras())
        {
            if (Matches(entry, address)) { reason = $"Protected by the safety allowlist ({entry})."; return true; }
        }

        reason = string.Empty;
        return false;
    }

    private static bool Matches(string entry, IPAddress address)
    {
        var text = entry.Trim();
        if (IPAddress.TryParse(text, out var single))
            return (single.IsIPv4MappedToIPv6 ? single.MapToIPv4() : single).Equals(address);
        return IPNetwork.TryParse(text, out var network) && network.Contains(address);
    }

    private IEnumerable<string> SafeExtras()
    {
        // A failing host callback leaves only the built-in protections in force.
        try { return (_extraCidrs() ?? Array.Empty<string>()).Where(e => !string.IsNullOrWhiteSpace(e)).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private static IReadOnlyList<(IPAddress Address, string What)> GatewaysAndDns()
    {
        var list = new List<(IPAddress, string)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties props;
                try { props = nic.GetIPProperties(); } catch { continue; }
                try { foreach (var g in props.GatewayAddresses) list.Add((Normalize(g.Address), "gateway")); } catch { }
                try { foreach (var d in props.DnsAddresses) list.Add((Normalize(d), "DNS server")); } catch { }
            }
        }
        catch { /* interfaces unreadable: only loopback and the extras protect */ }
        return list;
    }

    private static IPAddress Normalize(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
}
