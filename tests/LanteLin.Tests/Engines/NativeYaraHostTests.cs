using LanteLin.Engines.Abstractions;
using LanteLin.Engines.Yara;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Engines;

/// <summary>
/// The native worker (LanteLin.Yara.NativeHost) as the service starts it, laid beside the tests by the build.
/// </summary>
public sealed class NativeYaraHostTests
{
    /// <summary>
    /// The build lays the host beside the test assembly, and the tests fail if it is absent.
    /// </summary>
    private static string HostExe => Path.Combine(AppContext.BaseDirectory, "LanteLin.Yara.NativeHost.exe");

    [Fact]
    public async Task The_host_answers_health_and_scans_a_file_until_it_is_stopped()
    {
        using var dir = new ScratchFolder();
        string sample = dir.File("sample.bin", "xx LANTELIN-YARA-TEST-MARKER xx");
        await using var client = new NativeYaraHostClient(HostExe, commandTimeout: TimeSpan.FromSeconds(30));
        await client.StartAsync(CancellationToken.None);

        var health = await client.CheckHealthAsync(CancellationToken.None);
        var scan = await client.ScanFileAsync(YaraEngineTests.MatchingRule, sample, CancellationToken.None);
        // The engine scans with the provider's rule, not MatchingRule, so the same sample comes
        // back Clean.
        var verdict = await new NativeYaraScanEngine(client, _ => Task.FromResult<string?>(YaraEngineTests.OtherRule))
            .ScanForVerdictAsync(sample, CancellationToken.None);
        // Stopped before the asserts so IsRunning can be checked as false.
        await client.StopAsync(CancellationToken.None);

        Assert.Equal(NativeYaraHostState.Available, health.State);
        Assert.Equal(NativeLibState.Present, health.NativeState);
        Assert.Equal(NativeScanStatus.Match, scan.Status);
        Assert.Equal(EngineOutcome.Clean, verdict.Outcome);
        Assert.False(client.IsRunning);
    }

    [Fact]
    public async Task The_engine_answers_unavailable_when_the_host_is_not_running()
    {
        await using var client = new NativeYaraHostClient(HostExe);
        // The host was never started, so the answer is Unavailable even for a path that does not
        // exist.
        var verdict = await new NativeYaraScanEngine(client, _ => Task.FromResult<string?>(YaraEngineTests.MatchingRule))
            .ScanForVerdictAsync("/nonexistent", CancellationToken.None);
        Assert.Equal(EngineOutcome.Unavailable, verdict.Outcome);
    }
}
