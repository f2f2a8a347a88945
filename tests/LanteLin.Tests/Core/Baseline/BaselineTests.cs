/*
 * Checks SecurityBaselineCommandHandler, which merges system facts from an ISystemInfoProvider
 * with checks from an IBaselineCheckProvider into one scored baseline. The fakes supply fixed
 * facts, fixed checks or a failing check provider.
 */
using LanteLin.Contracts;
using LanteLin.Core.Baseline;
using LanteLin.Core.SystemSecurity;

namespace LanteLin.Tests.Core.Baseline;

public sealed class BaselineTests
{
    private sealed class FakeInfo(SystemInfoDto info, bool warm) : ISystemInfoProvider
    {
        public SystemInfoDto Get() => info;
        public bool IsWarm => warm;
    }

    private sealed class FakeChecks(params BaselineCheckDto[] checks) : IBaselineCheckProvider
    {
        public IReadOnlyList<BaselineCheckDto> GetChecks() => checks;
    }

    private sealed class ThrowingChecks : IBaselineCheckProvider
    {
        public IReadOnlyList<BaselineCheckDto> GetChecks() => throw new InvalidOperationException("probe failed");
    }

    /// <summary>
    /// Takes the facts as secure boot, BitLocker, TPM and antivirus names, but passes TPM before
    /// BitLocker to the DTO.
    /// </summary>
    private static SystemInfoDto Info(string secureBoot, string bitLocker, string tpm, params string[] av) =>
        new("cpu", 8, 16000, "m", "model", "bios", "Windows", "10.0", secureBoot, tpm, bitLocker, av);

    [Fact]
    public async Task Baseline_scores_pass_warning_and_fail_and_skips_unknown()
    {
        var handler = new SecurityBaselineCommandHandler(
            new FakeInfo(Info("On", "Off", "Unknown"), warm: false),
            new FakeChecks(
                new BaselineCheckDto("pwd", "Accounts", "Password length", "Pass", "", ""),
                new BaselineCheckDto("secure-boot", "Boot", "duplicate id", "Fail", "", "")));

        var response = await handler.GetBaselineAsync(new GetSecurityBaselineRequest(), CancellationToken.None);
        var b = response.Baseline;

        // Secure Boot Pass, BitLocker Fail, TPM Unknown, antivirus Warning, pwd Pass: 2.5 of 4 = 62.5, rounded to even.
        Assert.Equal(5, b.Checks.Count);
        Assert.Equal((2, 1, 1, 1), (b.PassCount, b.WarnCount, b.FailCount, b.UnknownCount));
        // Away-from-zero rounding would turn 62.5 into 63.
        Assert.Equal(62, b.Score);
        Assert.Equal("Weak", b.Rating);
        // Warming is true because the info provider is not yet warm.
        Assert.True(response.Warming);
    }

    [Fact]
    public async Task Failed_agent_checks_leave_the_system_facts()
    {
        // With no antivirus names the first test got a Warning. One name here counts as Pass, as
        // does "Present 2.0" for the TPM.
        var handler = new SecurityBaselineCommandHandler(new FakeInfo(Info("On", "On", "Present 2.0", "Defender"), warm: true), new ThrowingChecks());

        var b = (await handler.GetBaselineAsync(new GetSecurityBaselineRequest(), CancellationToken.None)).Baseline;

        // The throwing provider costs only its own checks: the four facts still pass and score
        // 100.
        Assert.Equal(4, b.PassCount);
        Assert.Equal((100, "Strong"), (b.Score, b.Rating));
    }
}
