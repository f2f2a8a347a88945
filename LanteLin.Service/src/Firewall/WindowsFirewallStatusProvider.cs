/*
 * Reads Windows Firewall state through the COM policy object created from a ProgID, using
 * late-bound dynamic calls, and turns it into a snapshot. Collect creates the policy and reads
 * each of the three profiles' enabled flag, default actions and block-all flag. It then walks the
 * rule collection once, tallying counts globally and for each profile by bitmask. Failures degrade
 * the result: a profile whose enabled flag can't be read is dropped, no readable profile or any
 * other failure gives an Unavailable snapshot, and a failed rule walk gives Partial with empty
 * per-profile summaries. Cancellation is checked before and during the rule walk and is rethrown
 * rather than turned into an unavailable result.
 */
using System.Runtime.InteropServices;
using LanteLin.Core.Firewall;

#pragma warning disable CA1416

namespace LanteLin.Service.Firewall;

public sealed class WindowsFirewallStatusProvider : IFirewallStatusProvider
{
    /// <summary>
    /// Profile values are single bits, so a rule's Profiles value can name several profiles at
    /// once; for example, 6 means Private and Public.
    /// </summary>
    private const int ProfileDomain = 1;
    private const int ProfilePrivate = 2;
    private const int ProfilePublic = 4;
    /// <summary>
    /// Only this value counts as allow; Counters counts any other rule action as block.
    /// </summary>
    private const int ActionAllow = 1;
    private const int DirectionIn = 1;
    private const int DirectionOut = 2;

    public Task<FirewallSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        // Collect runs on a thread-pool thread; if the token is already cancelled, Task.Run
        // returns a cancelled task without running it.
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static FirewallSnapshot Collect(CancellationToken ct)
    {
        var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        // Null when the ProgID isn't registered on this machine.
        if (policyType is null)
        {
            return Unavailable("Windows Firewall API is not available.");
        }

        object? policy = null;
        try
        {
            policy = Activator.CreateInstance(policyType);
            if (policy is null)
            {
                return Unavailable("Windows Firewall API could not be initialized.");
            }

            var profiles = new List<FirewallProfileState>();
            TryAddProfile(policy, FirewallProfile.Domain, ProfileDomain, profiles);
            TryAddProfile(policy, FirewallProfile.Private, ProfilePrivate, profiles);
            TryAddProfile(policy, FirewallProfile.Public, ProfilePublic, profiles);

            // A profile is dropped only when its enabled flag failed, so zero means none of the
            // three could be read.
            if (profiles.Count == 0)
            {
                return Unavailable("Firewall profile state could not be read.");
            }

            ct.ThrowIfCancellationRequested();
            // Profile state is returned even when rules fail; rulesSucceeded alone decides between
            // Available and Partial and whether a message is set.
            var rulesSucceeded = TryReadRules(policy, ct, out var global, out var profileRules);
            var providerStatus = rulesSucceeded
                ? FirewallProviderStatus.Available
                : FirewallProviderStatus.Partial;
            var centerMessage = rulesSucceeded
                ? null
                : "Firewall rule details could not be enumerated.";

            return new FirewallSnapshot(
                providerStatus,
                profiles,
                global,
                profileRules,
                rulesSucceeded,
                centerMessage);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees the cancellation, instead of the bare catch below
            // turning it into an Unavailable snapshot.
            throw;
        }
        catch
        {
            return Unavailable("Firewall status is unavailable on this machine.");
        }
    }

    private static void TryAddProfile(
        object policy,
        FirewallProfile profile,
        int bit,
        List<FirewallProfileState> sink)
    {
        bool enabled;
        try
        {
            // Indexed by the profile bit; a failure here leaves the whole profile out of the list.
            enabled = (bool)((dynamic)policy).FirewallEnabled[bit];
        }
        catch
        {
            return;
        }

        // A failed read or unrecognised value becomes Unknown rather than dropping the profile.
        var inbound = TryReadAction(() => (int)((dynamic)policy).DefaultInboundAction[bit]);
        var outbound = TryReadAction(() => (int)((dynamic)policy).DefaultOutboundAction[bit]);

        var noInbound = false;
        try
        {
            // Defaults to false when unreadable, so a missing value reads the same as "not
            // blocking all inbound".
            noInbound = (bool)((dynamic)policy).BlockAllInboundTraffic[bit];
        }
        catch
        {
            // Keep the profile state available even if this attribute failed.
        }

        sink.Add(new FirewallProfileState(profile, enabled, inbound, outbound, noInbound));
    }

    private static FirewallAction TryReadAction(Func<int> read)
    {
        try
        {
            return ToAction(read());
        }
        catch
        {
            return FirewallAction.Unknown;
        }
    }

    private static bool TryReadRules(
        object policy,
        CancellationToken ct,
        out FirewallRuleSummary global,
        out IReadOnlyList<FirewallProfileRuleSummary> profileRules)
    {
        // The failure path below replaces only profileRules, so global keeps this Empty value
        // there.
        global = FirewallRuleSummary.Empty;
        profileRules = Array.Empty<FirewallProfileRuleSummary>();

        try
        {
            var globalCounter = new Counters();

            var domain = new Counters();
            var privateProfile = new Counters();
            var publicProfile = new Counters();

            dynamic rules = ((dynamic)policy).Rules;
            foreach (dynamic rule in rules)
            {
                // Checked per rule so a large rule set can be abandoned partway through.
                ct.ThrowIfCancellationRequested();
                bool enabled;
                int direction;
                int action;
                int profiles;

                try
                {
                    enabled = (bool)rule.Enabled;
                    direction = (int)rule.Direction;
                    action = (int)rule.Action;
                    profiles = (int)rule.Profiles;
                }
                catch
                {
                    // A rule with any unreadable property is skipped and counted nowhere; it does
                    // not fail the whole walk.
                    continue;
                }

                // Each readable rule is counted globally and once in each profile whose bit it
                // carries; a rule with Profiles = 7 counts in all three, so per-profile totals can
                // add up to more than the global total.
                globalCounter.Add(enabled, direction, action);

                if ((profiles & ProfileDomain) != 0)
                {
                    domain.Add(enabled, direction, action);
                }

                if ((profiles & ProfilePrivate) != 0)
                {
                    privateProfile.Add(enabled, direction, action);
                }

                if ((profiles & ProfilePublic) != 0)
                {
                    publicProfile.Add(enabled, direction, action);
                }
            }

            global = globalCounter.ToSummary();
            profileRules = new[]
            {
                new FirewallProfileRuleSummary(FirewallProfile.Domain, domain.ToSummary(), true),
                new FirewallProfileRuleSummary(FirewallProfile.Private, privateProfile.ToSummary(), true),
                new FirewallProfileRuleSummary(FirewallProfile.Public, publicProfile.ToSummary(), true),
            };
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Empty counts flagged false let consumers see, profile by profile, that rule data is
            // missing rather than zero.
            profileRules = new[]
            {
                new FirewallProfileRuleSummary(FirewallProfile.Domain, FirewallRuleSummary.Empty, false),
                new FirewallProfileRuleSummary(FirewallProfile.Private, FirewallRuleSummary.Empty, false),
                new FirewallProfileRuleSummary(FirewallProfile.Public, FirewallRuleSummary.Empty, false),
            };
            return false;
        }
    }

    /// <summary>
    /// Tallies for one scope: allow plus block always equals total, but inbound plus outbound can
    /// be smaller when a direction is neither value.
    /// </summary>
    private sealed class Counters
    {
        private int _total;
        private int _enabled;
        private int _inbound;
        private int _outbound;
        private int _allow;
        private int _block;

        public void Add(bool enabled, int direction, int action)
        {
            _total++;
            if (enabled)
            {
                _enabled++;
            }

            if (direction == DirectionIn)
            {
                _inbound++;
            }
            else if (direction == DirectionOut)
            {
                _outbound++;
            }

            if (action == ActionAllow)
            {
                _allow++;
            }
            else
            {
                _block++;
            }
        }

        public FirewallRuleSummary ToSummary() => new(
            _total,
            _enabled,
            _inbound,
            _outbound,
            _allow,
            _block);
    }

    /// <summary>
    /// Used only for profile default actions; rule actions are compared against ActionAllow
    /// directly in Counters.
    /// </summary>
    private static FirewallAction ToAction(int value) => value switch
    {
        0 => FirewallAction.Block,
        1 => FirewallAction.Allow,
        _ => FirewallAction.Unknown,
    };

    /// <summary>
    /// Carries no profiles, empty counts and a false rule flag, so only the message explains the
    /// state.
    /// </summary>
    private static FirewallSnapshot Unavailable(string message) => new(
        FirewallProviderStatus.Unavailable,
        Array.Empty<FirewallProfileState>(),
        FirewallRuleSummary.Empty,
        Array.Empty<FirewallProfileRuleSummary>(),
        false,
        message);
}
