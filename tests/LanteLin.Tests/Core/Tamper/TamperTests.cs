/*
 * Checks tamper protection end to end, then its posture rules on their own. The first test builds
 * a TamperProtectionService over two files in a scratch folder, a baseline file inside that folder
 * and an ACL inspector fixed at Restricted. It scans, rewrites the executable and scans again, so
 * the second scan is compared with the baseline the first one set. The second test calls
 * TamperPostureEvaluator.Evaluate directly with one path and a chosen ACL status.
 */
using LanteLin.Core.Tamper;

namespace LanteLin.Tests.Core.Tamper;

public sealed class TamperTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Returns the same ACL status for every path, so posture depends only on the status given at
    /// construction.
    /// </summary>
    private sealed class FakeAcl(TamperAclStatus status) : IAclInspector
    {
        public TamperAclStatus Inspect(string path) => status;
    }

    [Fact]
    public async Task Rescan_after_a_change_reports_drift_and_concerns()
    {
        var exe = _dir.File("LanteLin.Service.exe", "v1");
        var settings = _dir.File("settings.json", "{}");
        var assets = new[]
        {
            new TamperAsset("service", exe, TamperAssetCategory.Executable),
            new TamperAsset("settings", settings, TamperAssetCategory.Settings),
        };
        var service = new TamperProtectionService(
            new StaticTamperAssetProvider(assets), new FileTamperFingerprinter(),
            new TamperBaselineStore(Path.Combine(_dir.Path, "tamper", "baseline.json")),
            new FakeAcl(TamperAclStatus.Restricted), new[] { _dir.Path });

        var first = await service.ScanAsync(CancellationToken.None);
        File.WriteAllText(exe, "v2 tampered");
        var second = await service.ScanAsync(CancellationToken.None);

        Assert.Equal(TamperBaselineState.Established, first.BaselineState);
        Assert.Equal(TamperPostureStatus.Healthy, first.Posture.Status);
        // Only the executable changed, so exactly one change is expected and the unchanged
        // settings file must not appear.
        var change = Assert.Single(second.Changes);
        Assert.Equal(TamperChangeType.Modified, change.Type);
        Assert.Equal("service", change.AssetId);
        Assert.Equal(TamperPostureStatus.Concerns, second.Posture.Status);
        // The new content "v2 tampered" is 11 characters, which File.WriteAllText writes as 11
        // UTF-8 bytes, so the reported size comes from the rescanned file rather than the two-byte
        // baseline.
        Assert.Equal(11, second.Assets.Single(a => a.Id == "service").Size);
    }

    [Fact]
    public void Posture_flags_world_writable_and_leaves_unknown_acls_as_non_concerns()
    {
        var writable = TamperPostureEvaluator.Evaluate(0, new[] { ("C:/p", TamperAclStatus.WorldWritable) });
        // An Unknown status must raise neither a concern finding nor the Concerns status.
        var unknown = TamperPostureEvaluator.Evaluate(0, new[] { ("C:/p", TamperAclStatus.Unknown) });

        Assert.Equal(TamperPostureStatus.Concerns, writable.Status);
        Assert.NotEqual(TamperPostureStatus.Concerns, unknown.Status);
        Assert.DoesNotContain(unknown.Findings, f => f.IsConcern);
    }
}
