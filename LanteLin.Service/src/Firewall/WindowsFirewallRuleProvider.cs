/*
 * Collects the machine's Windows Firewall rules by creating the firewall policy COM object from
 * its ProgID and enumerating its Rules collection inside a thread-pool task. Each rule's
 * properties are read dynamically and mapped to direction, action, profile and protocol values. A
 * rule whose required properties fail to read is counted as skipped and does not stop the scan.
 * Enumeration stops after 5000 rules and flags the result as truncated. Cancellation propagates to
 * the caller, and any other failure yields an Unavailable extract.
 */
using System.Collections;
using System.Runtime.Versioning;
using LanteLin.Core.Firewall;

namespace LanteLin.Service.Firewall;

/// <summary>
/// Reads the Windows Firewall rule set through the built-in HNetCfg COM API
/// using COM late binding.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFirewallRuleProvider : IFirewallRuleProvider
{
    /// <summary>
    /// Bit flags in a rule's Profiles mask; ToProfiles tests each one separately.
    /// </summary>
    private const int ProfileDomain = 1;
    private const int ProfilePrivate = 2;
    private const int ProfilePublic = 4;

    private const int DirectionIn = 1;
    private const int DirectionOut = 2;

    private const int ActionAllow = 1;

    /// <summary>
    /// Task.Run keeps the blocking COM calls off the caller's thread. The token is also checked
    /// before each rule is read.
    /// </summary>
    public Task<FirewallRuleExtract> GetRulesAsync(CancellationToken cancellationToken)
        => Task.Run(() => Collect(cancellationToken), cancellationToken);

    private static FirewallRuleExtract Collect(CancellationToken ct)
    {
        // Returns null when the ProgID is not registered, which is reported as unavailable without
        // throwing.
        var progId = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        if (progId is null)
        {
            return FirewallRuleExtract.Unavailable("Windows Firewall API is not available.");
        }

        try
        {
            dynamic? policy = Activator.CreateInstance(progId);
            if (policy is null)
            {
                return FirewallRuleExtract.Unavailable("Windows Firewall API could not be initialized.");
            }

            var output = new List<FirewallRuleDetail>();
            var skipped = 0;
            var truncated = false;

            dynamic rules = policy.Rules;

            foreach (dynamic rule in (IEnumerable)rules)
            {
                ct.ThrowIfCancellationRequested();

                // The check runs before adding, so at most 5000 rules are returned. Truncated is
                // set only when a further rule follows the 5000th.
                if (output.Count >= 5000)
                {
                    truncated = true;
                    break;
                }

                // Name, Enabled, Direction, Action and Profiles are read without a fallback, so an
                // exception from any of them skips only this rule.
                try
                {
                    output.Add(ReadRule(rule));
                }
                catch (Exception)
                {
                    skipped++;
                }
            }

            return new FirewallRuleExtract(
                FirewallProviderStatus.Ok,
                output,
                skipped,
                truncated);
        }
        catch (OperationCanceledException)
        {
            // Rethrown here so that the general catch below does not turn cancellation into an
            // Unavailable result.
            throw;
        }
        catch (Exception)
        {
            return FirewallRuleExtract.Unavailable("Firewall rules are unavailable on this machine.");
        }
    }

    private static FirewallRuleDetail ReadRule(dynamic rule)
    {
        string name = AsString(rule.Name);
        bool enabled = rule.Enabled;
        int direction = rule.Direction;
        int action = rule.Action;
        int profiles = rule.Profiles;
        // If Protocol cannot be read, 256 is used, and ProtocolText shows it as "Any".
        int protocol = TryReadInt(() => (int)rule.Protocol, 256);
        string localPorts = TryReadString(() => rule.LocalPorts);
        string remotePorts = TryReadString(() => rule.RemotePorts);
        string app = TryReadString(() => rule.ApplicationName);
        string svc = TryReadString(() => rule.Grouping);

        return new FirewallRuleDetail(
            name,
            ToDirection(direction),
            ToAction(action),
            enabled,
            ToProfiles(profiles),
            ProtocolText(protocol),
            localPorts,
            remotePorts,
            app,
            svc);
    }

    private static FirewallRuleDirection ToDirection(int value)
        => value switch
        {
            DirectionIn => FirewallRuleDirection.Inbound,
            DirectionOut => FirewallRuleDirection.Outbound,
            _ => FirewallRuleDirection.Unknown
        };

    /// <summary>
    /// Zero maps to Block, and any value other than 0 or 1 becomes Unknown.
    /// </summary>
    private static FirewallAction ToAction(int value)
        => value switch
        {
            ActionAllow => FirewallAction.Allow,
            0 => FirewallAction.Block,
            _ => FirewallAction.Unknown
        };

    /// <summary>
    /// Profiles are listed in Domain, Private, Public order. For example, mask 6 yields Private and
    /// Public, and mask 0 yields an empty list.
    /// </summary>
    private static IReadOnlyList<FirewallProfile> ToProfiles(int mask)
    {
        var profiles = new List<FirewallProfile>(3);

        if ((mask & ProfileDomain) != 0) profiles.Add(FirewallProfile.Domain);
        if ((mask & ProfilePrivate) != 0) profiles.Add(FirewallProfile.Private);
        if ((mask & ProfilePublic) != 0) profiles.Add(FirewallProfile.Public);

        return profiles;
    }

    /// <summary>
    /// Numbers not listed are shown in decimal, so 47 becomes "47".
    /// </summary>
    private static string ProtocolText(int protocol)
        => protocol switch
        {
            256 => "Any",
            6 => "TCP",
            17 => "UDP",
            1 => "ICMPv4",
            58 => "ICMPv6",
            _ => protocol.ToString()
        };

    private static string AsString(object? value) => value?.ToString() ?? string.Empty;

    /// <summary>
    /// Any exception, or a null value, becomes an empty string.
    /// </summary>
    private static string TryReadString(Func<object?> read)
    {
        try
        {
            return AsString(read());
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int TryReadInt(Func<int> read, int fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }
}
