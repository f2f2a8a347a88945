using LanteLin.Core.Hosting;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// Runs a URL past every provider, sums the finding weights into a risk level and an action, and
/// audits blocks. An allowlisted host is always allowed; when it would otherwise have been warned
/// or blocked, that override is audited. A provider that throws is reported Unavailable and the
/// others still count.
/// </summary>
public sealed class UrlAssessmentService : IUrlAssessmentService
{
    public const string AllowlistCode = "allowlisted-domain";

    /// <summary>Score thresholds: at or above these sums the level is Medium, High and Critical.</summary>
    public const int MediumScore = 20;
    /// <summary>
    /// Example: findings weighing 35 and 15 sum to 50, which is High and leads to a block.
    /// </summary>
    public const int HighScore = 45;
    public const int CriticalScore = 70;

    private readonly IReadOnlyList<IUrlAssessmentProvider> _providers;
    private readonly IServiceLog _log;
    private readonly IUrlAllowlist _allowlist;
    private readonly IWebProtectionAudit _audit;
    private readonly Func<DateTimeOffset> _nowUtc;

    public UrlAssessmentService(
        IReadOnlyList<IUrlAssessmentProvider> providers,
        IServiceLog log,
        IUrlAllowlist allowlist,
        IWebProtectionAudit audit,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _log = log ?? NullServiceLog.Instance;
        _allowlist = allowlist ?? throw new ArgumentNullException(nameof(allowlist));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<UrlAssessment> EvaluateAsync(string url, CancellationToken cancellationToken)
    {
        ParsedUrl parsed = UrlParser.Parse(url);
        List<UrlFinding> findings = new();
        List<UrlProviderStatusInfo> statuses = new();
        // Providers run one after another, so the total time is the sum of their individual times.
        foreach (IUrlAssessmentProvider provider in _providers)
        {
            try
            {
                UrlProviderResult result = await provider.EvaluateAsync(parsed, cancellationToken).ConfigureAwait(false);
                findings.AddRange(result.Findings);
                statuses.Add(new UrlProviderStatusInfo(result.Provider, result.Status));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The caller's cancellation stops the whole assessment; any other
                // OperationCanceledException, such as a provider's own timeout, counts as a
                // provider failure.
                throw;
            }
            catch (Exception ex)
            {
                _log.Warn($"[WebProtection] Provider '{provider.Name}' failed: {ex.Message}");
                statuses.Add(new UrlProviderStatusInfo(provider.Name, UrlProviderStatus.Unavailable));
            }
        }

        // Negative weights can offset positive ones; a provider that failed adds no findings.
        int score = findings.Sum(f => f.Weight);
        // An invalid URL is Unknown whatever its score, and Unknown falls through to Allow below.
        UrlRiskLevel risk = !parsed.IsValid ? UrlRiskLevel.Unknown
            : score >= CriticalScore ? UrlRiskLevel.Critical
            : score >= HighScore ? UrlRiskLevel.High
            : score >= MediumScore ? UrlRiskLevel.Medium
            : UrlRiskLevel.Low;
        UrlBlockAction action = risk >= UrlRiskLevel.High ? UrlBlockAction.Block
            : risk == UrlRiskLevel.Medium ? UrlBlockAction.Warn
            : UrlBlockAction.Allow;

        // Checked after scoring so that an override can be audited with the level and action it
        // would have had.
        if (parsed.IsValid && _allowlist.IsAllowed(parsed.Host))
        {
            if (action != UrlBlockAction.Allow)
            {
                _audit.Append(new WebProtectionAuditRecord(_nowUtc(), "AllowlistOverride", risk.ToString(), parsed.Host,
                    $"Allowlisted; would have been {action}."));
            }
            // Weight 0, and the score is already summed, so this finding changes neither the risk
            // nor the action.
            findings.Add(new UrlFinding(AllowlistCode, "The domain is on your allowlist.", 0));
            // The risk is forced to Low, but the provider findings are kept so the user still sees
            // them.
            return new UrlAssessment(parsed.RawUrl, UrlRiskLevel.Low, findings,
                "You allowlisted this domain.", statuses, UrlBlockAction.Allow);
        }

        if (action == UrlBlockAction.Block)
        {
            // Only the codes of positive-weight findings are listed, joined as "a; b".
            string reasons = string.Join("; ", findings.Where(f => f.Weight > 0).Select(f => f.Code));
            _audit.Append(new WebProtectionAuditRecord(_nowUtc(), "Blocked", risk.ToString(), parsed.Host, reasons));
        }

        // Warn and Allow results are returned without an audit record.
        return new UrlAssessment(parsed.RawUrl, risk, findings, RecommendationFor(risk), statuses, action);
    }

    private static string RecommendationFor(UrlRiskLevel risk) => risk switch
    {
        UrlRiskLevel.Critical => "Do not open this link: it shows several strong signs of phishing.",
        UrlRiskLevel.High => "Avoid this link: it shows strong signs of phishing.",
        UrlRiskLevel.Medium => "Be careful: check the address before entering any details.",
        UrlRiskLevel.Low => "No significant risk signs found.",
        _ => "The address could not be assessed.",
    };
}
