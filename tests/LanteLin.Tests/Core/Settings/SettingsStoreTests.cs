/*
 * Checks that the JSON settings store falls back to defaults when the file is missing, malformed
 * or written with a newer schema version. It also checks that a save followed by a load keeps the
 * values that were set while clamping any that are out of range.
 */
using LanteLin.Core.Settings;

namespace LanteLin.Tests.Core.Settings;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("{ \"SchemaVersion\": 99 }")]
    public async Task Missing_invalid_or_newer_file_falls_back_to_defaults(string? content)
    {
        string path = Path.Combine(_dir.Path, "settings.json");
        // The null case writes no file at all, which covers the missing-file path.
        if (content is not null) File.WriteAllText(path, content);

        var snapshot = await new JsonSettingsStore(path).LoadAsync(CancellationToken.None);

        Assert.True(snapshot.UsedDefaults);
        Assert.Equal(SettingsDefaults.ScanMaxDepth, snapshot.Settings.Scan.ScanMaxDepth);
    }

    [Fact]
    public async Task Saved_settings_load_back_with_out_of_range_values_clamped()
    {
        // The sub folder does not exist yet, so saving must create it.
        string path = Path.Combine(_dir.Path, "sub", "settings.json");
        var store = new JsonSettingsStore(path);
        var settings = SettingsDefaults.Create() with
        {
            Scan = new ScanSettings { ScanMaxDepth = 500 },
            Engines = new EngineSettings { ClamAvEnabled = true },
        };

        var saved = await store.SaveAsync(settings, CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);

        // A depth of 500 is above the ceiling: the save reports an adjustment naming the setting,
        // and the loaded value is the ceiling itself.
        Assert.Contains(saved.Adjustments, a => a.StartsWith("Scan.ScanMaxDepth"));
        Assert.False(loaded.UsedDefaults);
        Assert.Equal(SettingsDefaults.ScanMaxDepthCeiling, loaded.Settings.Scan.ScanMaxDepth);
        Assert.True(loaded.Settings.Engines.ClamAvEnabled);
    }
}
