using LanteLin.Contracts;
using LanteLin.Ipc.Client;

namespace LanteLin.Tests.IpcClient;

public sealed class SettingsEditorTests
{
    [Fact]
    public void A_save_keeps_the_settings_the_editor_has_no_control_for()
    {
        var loaded = new SettingsDto(1, true, true, false, true, false, false, true, 32, 1000, true, 1024,
            ["/watched"], [], ThemeMode.System, false, ScheduleFrequency.Daily, 2, 0, DayOfWeek.Monday, 1,
            ScanType.Quick, null, false, RdapEnabled: true, AmsiEnabled: true, KernelActivationRequested: true);
        var editor = new SettingsEditor();

        editor.Load(loaded);

        var saved = editor.ToDto();
        Assert.True(saved.KernelActivationRequested);
        Assert.Equal(loaded with { WatchedFolders = saved.WatchedFolders, ExcludedFolders = saved.ExcludedFolders }, saved);
    }
}
