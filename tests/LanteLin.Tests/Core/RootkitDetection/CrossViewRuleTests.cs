/*
 * Checks the rootkit cross-view rule by giving a DetectionService process sightings from two views
 * plus a liveness callback. A pid that the kernel view sees but the Toolhelp view does not should
 * be reported only while the callback says it is alive. The finding should disappear once its
 * evidence is older than the service keeps it.
 */
using LanteLin.Contracts;
using LanteLin.Core.Detection;
using LanteLin.Core.RootkitDetection;

namespace LanteLin.Tests.Core.RootkitDetection;

public sealed class CrossViewRuleTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static IReadOnlyList<Finding> Findings(Func<EvidenceItem, bool>? alive, params EvidenceItem[] items)
    {
        // Unlike the network tests, no evidence window is passed here.
        var service = new DetectionService(new[] { new FixedEvidenceSource(items) }, RootkitRulePack.Rules(alive), null, () => Now);
        return service.GetFindingsAsync(new GetFindingsRequest(), CancellationToken.None).Result.Findings;
    }

    /// <summary>
    /// The id joins kind and subject, so the same pid in two views yields two distinct items.
    /// </summary>
    private static EvidenceItem View(string kind, string subject) => FixedEvidenceSource.Item(kind + subject, "Rootkit", kind, subject, Now);

    [Fact]
    public void A_live_process_seen_by_the_kernel_but_hidden_from_user_mode_is_critical()
    {
        // pid 100 appears in both views and is not reported; only pid 666, seen by the kernel view
        // alone, is.
        var findings = Findings(_ => true,
            View("ProcessView.Kernel", "pid:666"),
            View("ProcessView.Kernel", "pid:100"), View("ProcessView.Toolhelp", "pid:100"));

        var finding = Assert.Single(findings);
        Assert.Equal("rootkit.process.kernel-not-usermode:pid:666", finding.FindingId);
        Assert.Equal(DetectionSeverity.Critical, finding.Severity);
        Assert.Equal("Investigate", finding.Recommendation);
    }

    [Fact]
    public void The_liveness_check_suppresses_a_process_that_already_exited()
    {
        Assert.Empty(Findings(_ => false, View("ProcessView.Kernel", "pid:666")));
        // A liveness callback that throws also suppresses the finding instead of failing the
        // query.
        Assert.Empty(Findings(_ => throw new InvalidOperationException(), View("ProcessView.Kernel", "pid:666")));
    }

    [Fact]
    public async Task A_finding_leaves_the_report_once_its_evidence_has_expired()
    {
        var now = Now;
        var service = new DetectionService(new[] { new FixedEvidenceSource([View("ProcessView.Kernel", "pid:666")]) },
            RootkitRulePack.Rules(_ => true), null, () => now);

        Assert.Single((await service.GetFindingsAsync(new GetFindingsRequest(), CancellationToken.None)).Findings);
        // The clock lambda captures this local, so moving it eleven minutes ahead ages the same
        // evidence out of the findings.
        now = now.AddMinutes(11);
        Assert.Empty((await service.GetFindingsAsync(new GetFindingsRequest(), CancellationToken.None)).Findings);
    }
}
