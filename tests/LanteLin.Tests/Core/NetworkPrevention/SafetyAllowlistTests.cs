/*
 * Checks which addresses the default safety allowlist protects from blocking: built-in loopback
 * and unspecified addresses, entries from a caller-supplied extra list (a CIDR range or a bare IP,
 * including its IPv4-mapped IPv6 form), and anything that does not parse as an IP literal.
 */
using LanteLin.Core.NetworkPrevention;

namespace LanteLin.Tests.Core.NetworkPrevention;

public sealed class SafetyAllowlistTests
{
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("0.0.0.0", true)]
    [InlineData("198.51.100.77", true)]    // inside the extra CIDR
    [InlineData("192.0.2.53", true)]       // the extra bare IP (e.g. a DHCP/DNS server)
    [InlineData("::ffff:192.0.2.53", true)]
    [InlineData("example.com", true)]      // not a literal address
    [InlineData("203.0.113.9", false)]
    [InlineData("198.51.101.1", false)]
    public void Loopback_host_servers_and_extra_entries_are_never_blocked(string address, bool protectedAddress)
    {
        // The junk entry must be ignored without disabling the valid CIDR and bare-IP entries next
        // to it.
        var allowlist = new DefaultSafetyAllowlist(() => new[] { "198.51.100.0/24", "192.0.2.53", "junk" });

        Assert.Equal(protectedAddress, allowlist.IsProtected(address, out var reason));
        // A protected address must come with a non-empty reason, and an unprotected one with an
        // empty reason.
        Assert.Equal(protectedAddress, reason.Length > 0);
    }

    [Fact]
    public void A_failing_extra_list_keeps_the_built_in_protections()
    {
        // An extra-list callback that throws must not stop the built-in protections from applying.
        var allowlist = new DefaultSafetyAllowlist(() => throw new InvalidOperationException());

        Assert.True(allowlist.IsProtected("127.0.0.1", out _));
        Assert.False(allowlist.IsProtected("203.0.113.9", out _));
    }
}
