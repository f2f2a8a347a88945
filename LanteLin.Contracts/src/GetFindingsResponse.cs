using System.Collections.Generic;

namespace LanteLin.Contracts;

// Response: the latest summary plus the findings from the most recent cycle.
public sealed record GetFindingsResponse(
    DetectionSummaryDto Summary,
    IReadOnlyList<Finding> Findings);
