/*
 * Tests the local trial as the activation handler reports it. The first test routes the trial
 * clock through a captured variable, so reassigning now moves time for the authority between
 * calls. With an inactive static license and a certificate verifier holding no keys, the handler's
 * status comes from the trial. The second test covers a state file that is not JSON and a null
 * product, for which no trial applies.
 */
using LanteLin.Contracts;
using LanteLin.Core.Licensing;
using LanteLin.Core.Licensing.V2;
using LanteLin.Core.Trial;

namespace LanteLin.Tests.Core.Trial;

public sealed class TrialTests
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private sealed class FixedInstallationId : IInstallationIdProvider
    {
        public string GetInstallationId() => new('b', 64);
    }

    [Fact]
    public async Task Trial_starts_counts_down_acknowledges_its_notice_and_ends()
    {
        using var dir = new ScratchFolder();
        var now = Start;
        var store = new FileTrialStateStore(Path.Combine(dir.Path, "quintessential.state"));
        // The clock lambda reads now each time it is called, not when it is built, which is what
        // lets the later assignments advance the trial.
        var authority = new LocalTrialAuthority(store, "quintessential", () => "1.0.0", () => now);
        var activation = new LicenseActivationService(
            new StaticLicenseProvider(Edition.None, LicenseStatus.Inactive), new FixedInstallationId(),
            new FileCertificateStore(Path.Combine(dir.Path, "activation.vglic")),
            new Ed25519CertificateVerifierV2(new Dictionary<string, byte[]>()), "1.0.0");
        var handler = new TrialAwareActivationHandler(activation, authority);

        var first = (await handler.GetStatusAsync(new(), default)).Status;
        Assert.Equal(LicenseStatus.Trial, first.Status);
        Assert.Equal(30, first.TrialDaysRemaining);
        Assert.True(first.TrialNoticePending);

        var acknowledged = await handler.AcknowledgeTrialNoticeAsync(new(), default);
        Assert.True(acknowledged.Ok);
        Assert.False(acknowledged.Status.TrialNoticePending);

        // At 29.5 days half a day is left and it is reported as 1, so a partial day counts as a
        // whole remaining day.
        now = Start.AddDays(29.5);
        Assert.Equal(1, (await handler.GetStatusAsync(new(), default)).Status.TrialDaysRemaining);

        // At exactly 30 days the trial has ended and the handler falls back to NotActivated.
        now = Start.AddDays(30);
        var ended = (await handler.GetStatusAsync(new(), default)).Status;
        Assert.Equal(LicenseStatus.NotActivated, ended.Status);
        Assert.True(ended.TrialEnded);
    }

    [Fact]
    public void Damaged_state_ends_the_trial_and_an_ineligible_product_gets_none()
    {
        using var dir = new ScratchFolder();
        // A state file that cannot be parsed ends the trial rather than starting a new one.
        string path = dir.File("quintessential.state", "not json");
        Assert.True(new LocalTrialAuthority(new FileTrialStateStore(path), "quintessential", () => "1.0.0").Evaluate().Ended);

        var other = new LocalTrialAuthority(new FileTrialStateStore(Path.Combine(dir.Path, "none.state")), null, () => "1.0.0");
        Assert.False(other.Evaluate().Eligible);
        // Evaluating an ineligible product must not create a state file.
        Assert.False(File.Exists(Path.Combine(dir.Path, "none.state")));
    }
}
