using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>A rule that turns current evidence into advisory findings.</summary>
public interface IDetectionRule
{
    string RuleId { get; }

    IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now);
}
