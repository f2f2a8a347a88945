using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>
/// The product-integrated detection engine. Collects <see cref="EvidenceItem"/> from the
/// registered sources, runs the registered rules, and serves the resulting <see cref="Finding"/>s with a
/// full explainability trail so the UI/agent can show evidence → chain → confidence → action.
///
/// Pipeline: collect → <see cref="EvidenceEngine"/> (normalize/dedupe/TTL/suppress) → <see cref="RuleEngine"/>
/// (match) → <see cref="FindingEngine"/> (merge/serve). Always available (no host feature flag); with no live
/// sources and no rules it honestly reports only what it actually has. Advisory evidence framework —
/// no verdicts, no blocking, no remediation, no rootkit determination.
/// </summary>
public sealed class DetectionService : IDetectionCommandHandler
{
    public const string Disclaimer =
        "Evidence-based advisory findings only — no verdict, no blocking, no remediation, no rootkit determination. " +
        "Detectors (e.g. rootkit / IDS) are added later as rules on this framework (TCP-3D+).";

    private readonly IReadOnlyList<IEvidenceSource> _sources;
    private readonly EvidenceEngine _evidence;
    private readonly RuleEngine _rules;
    private FindingEngine _findings;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// One lock serializes every request, because the engines below keep plain dictionaries and
    /// counters with no locking of their own.
    /// </summary>
    private readonly object _gate = new();

    public DetectionService(IEnumerable<IEvidenceSource> sources, IEnumerable<IDetectionRule> rules,
        TimeSpan? evidenceTtl = null, Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Sources are copied once; later changes to the caller's collection have no effect.
        _sources = sources.ToList();
        // Evidence older than ten minutes by default is aged out.
        _evidence = new EvidenceEngine(evidenceTtl ?? TimeSpan.FromMinutes(10), _now);
        _rules = new RuleEngine(rules);
        _findings = new FindingEngine();
    }

    public Task<GetFindingsResponse> GetFindingsAsync(GetFindingsRequest request, CancellationToken cancellationToken)
    {
        var evidenceActive = false;
        lock (_gate)
        {
            foreach (var source in _sources)
            {
                try
                {
                    // An available source counts as active even if Collect then throws, so the
                    // message reflects availability, not success.
                    if (!source.IsAvailable) continue;
                    evidenceActive = true;
                    _evidence.Ingest(source.Collect());
                }
                catch { /* a failing source degrades to "no evidence", not an error surfaced upward */ }
            }

            // Findings are rebuilt from the current evidence on every request, so a finding leaves
            // the report once its evidence expires.
            _findings = new FindingEngine();
            _findings.Merge(_rules.Evaluate(_evidence, _now));

            var evidence = _evidence.Current();
            var findings = _findings.Current();
            var summary = new DetectionSummaryDto(
                Active: evidenceActive,
                EvidenceCount: evidence.Count,
                SuppressedCount: _evidence.SuppressedCount,
                RuleCount: _rules.RuleCount,
                FindingCount: findings.Count,
                Summary: evidenceActive
                    ? $"{evidence.Count} evidence item(s) · {findings.Count} finding(s) from {_rules.RuleCount} rule(s)."
                    : "No evidence sources active (e.g. the kernel evidence pipeline is unavailable); nothing to correlate.",
                Disclaimer: Disclaimer);

            // Work is synchronous under the lock, so the task returned is already complete.
            return Task.FromResult(new GetFindingsResponse(summary, findings));
        }
    }

    /// <summary>
    /// The engine's built-in detectors, added as rules on this framework. Wired as the
    /// <see cref="DetectionService"/>'s rules; no synthesized evidence,
    /// and a rule only fires when a real corroborating combination is observed.
    /// </summary>
    public static IReadOnlyList<IDetectionRule> StarterRules()
        => new IDetectionRule[]
        {
            // corroborating real-evidence combination
            new EvidenceCorrelationRule("kernel.unsigned-image-and-registry-write", "KernelEvidence",
                DetectionSeverity.Medium, new[] { "ImageLoad.Unsigned", "RegistryWrite" },
                "a process loaded an unsigned image and wrote to the registry"),
        };
}
