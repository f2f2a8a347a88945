/*
 * Connects category evidence to enforcement: Plan hands evidence and the active profile to the
 * policy evaluator, and TryBuildBlockRequest turns one blocking recommendation into an outbound
 * firewall rule request. A default evaluator is created when none is given.
 */
using System.Collections.Generic;
using System.Net;
using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.Parental
{
    public sealed class ParentalControlPlanner
    {
        private readonly ParentalPolicyEvaluator _evaluator;

        public ParentalControlPlanner(ParentalPolicyEvaluator? evaluator = null)
        {
            _evaluator = evaluator ?? new ParentalPolicyEvaluator();
        }

        public IReadOnlyList<ParentalRecommendation> Plan(
            IEnumerable<CategoryEvidence> evidence,
            ParentalProfile activeProfile)
        {
            return _evaluator.Evaluate(evidence, activeProfile);
        }

        /// <summary>
        /// Succeeds only for recommendations marked ShouldBlock whose destination parses as an IP
        /// address; hostnames return false with a null request.
        /// </summary>
        public bool TryBuildBlockRequest(
            ParentalRecommendation recommendation,
            int? ttlSeconds,
            out AddBlockRuleRequest? request)
        {
            request = null;
            if (recommendation is null
                || !recommendation.ShouldBlock
                || !IPAddress.TryParse(recommendation.Destination, out IPAddress? address))
            {
                return false;
            }

            var protocol = address!.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? "IPv6"
                : "IPv4";

            // The rule covers all protocols outbound to the address, and the note records the
            // category and profile behind it.
            request = new AddBlockRuleRequest(
                RemoteAddress: address.ToString(),
                RemotePort: 0,
                Protocol: "Any",
                Direction: "Outbound",
                IpVersion: protocol,
                TtlSeconds: ttlSeconds,
                Source: "ParentalControl",
                Note: $"Parental policy: category '{recommendation.CategoryId}' blocked for profile '{recommendation.ProfileId}'.");

            return true;
        }
    }
}
