using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using LanteLin.Core.Startup;

namespace LanteLin.Service.Startup;

/// <summary>
/// Signals a possible autostart change: RegNotifyChangeKeyValue on the Run/RunOnce keys (Windows)
/// and a FileSystemWatcher on the Startup folders (every OS where they exist). Locations that
/// cannot be watched are skipped; it never throws.
/// </summary>
public sealed class WindowsStartupChangeWatcher : IStartupChangeWatcher
{
    private const int RegNotifyName = 0x1, RegNotifyLastSet = 0x4;

    private readonly List<FileSystemWatcher> _folderWatchers = new();
    private readonly List<RegistryKey> _keys = new();
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _registryThread;

    public void Start(Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        foreach (var folder in WindowsAutostartEnumerator.StartupFolders())
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                var w = new FileSystemWatcher(folder) { IncludeSubdirectories = false };
                w.Created += (_, _) => onChanged();
                w.Deleted += (_, _) => onChanged();
                w.Renamed += (_, _) => onChanged();
                w.Changed += (_, _) => onChanged();
                w.EnableRaisingEvents = true;
                _folderWatchers.Add(w);
            }
            catch
            {
            }
        }

        if (!OperatingSystem.IsWindows()) return;
        foreach (var (hive, view, path, _) in WindowsAutostartEnumerator.RunKeys)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                var key = root.OpenSubKey(path);
                if (key is not null) _keys.Add(key);
            }
            catch
            {
            }
        }

        if (_keys.Count == 0) return;
        _registryThread = new Thread(() => WatchRegistry(onChanged)) { IsBackground = true, Name = "vg-startup-watch" };
        _registryThread.Start();
    }

    private void WatchRegistry(Action onChanged)
    {
        var events = _keys.Select(_ => new AutoResetEvent(false)).ToArray();
        try
        {
            for (int i = 0; i < _keys.Count; i++) Arm(i, events[i]);
            var handles = events.Cast<WaitHandle>().Prepend(_stop).ToArray();
            while (true)
            {
                int signalled = WaitHandle.WaitAny(handles);
                if (signalled == 0) return;
                Arm(signalled - 1, events[signalled - 1]);
                try { onChanged(); } catch { }
            }
        }
        catch
        {
            // A failed wait ends registry watching; folder watching goes on.
        }
        finally
        {
            foreach (var e in events) e.Dispose();
        }
    }

    // The notification fires once per call, so it is re-armed after each signal.
    private void Arm(int index, AutoResetEvent evt) =>
        RegNotifyChangeKeyValue(_keys[index].Handle, true, RegNotifyName | RegNotifyLastSet, evt.SafeWaitHandle, true);

    public Task StopAsync()
    {
        foreach (var w in _folderWatchers) w.Dispose();
        _folderWatchers.Clear();
        _stop.Set();
        _registryThread?.Join(TimeSpan.FromSeconds(5));
        foreach (var k in _keys) k.Dispose();
        _keys.Clear();
        return Task.CompletedTask;
    }

    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool watchSubtree, int notifyFilter, SafeWaitHandle hEvent, bool asynchronous);
}
