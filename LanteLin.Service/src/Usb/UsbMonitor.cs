using System.Management;
using LanteLin.Contracts;
using LanteLin.Core.Usb;

namespace LanteLin.Service.Usb;

/// <summary>
/// Watches volume arrivals (WMI Win32_VolumeChangeEvent, type 2), audits each inserted drive and,
/// when the policy asks for scan-on-insert, hands its root to the scan callback. Windows only;
/// elsewhere Start leaves the monitor inactive.
/// </summary>
public sealed class UsbMonitor : IDisposable
{
    private readonly IUsbAudit _audit;
    private readonly Func<UsbPolicyDto> _policy;
    private readonly Func<string, CancellationToken, Task> _onInserted;
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly CancellationTokenSource _cts = new();
    private ManagementEventWatcher? _watcher;

    public UsbMonitor(IUsbAudit audit, Func<UsbPolicyDto> policy, Func<string, CancellationToken, Task> onInserted, Func<DateTimeOffset>? nowUtc)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _onInserted = onInserted ?? throw new ArgumentNullException(nameof(onInserted));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsActive => _watcher is not null;

    public void Start()
    {
        if (!OperatingSystem.IsWindows() || _watcher is not null) return;
        try
        {
            var watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2"));
            watcher.EventArrived += (_, e) => OnArrival(e.NewEvent["DriveName"]?.ToString());
            watcher.Start();
            _watcher = watcher;
        }
        catch
        {
            _watcher = null;
        }
    }

    private void OnArrival(string? drive)
    {
        if (string.IsNullOrWhiteSpace(drive)) return;
        var root = drive.EndsWith('\\') ? drive : drive + "\\";
        try
        {
            var policy = _policy();
            _audit.Append(new UsbAuditRecord(_nowUtc(), "Inserted", $"{root} (policy {policy.Mode})"));
            if (policy.ScanOnInsert)
            {
                _ = Task.Run(async () =>
                {
                    try { await _onInserted(root, _cts.Token).ConfigureAwait(false); }
                    catch { _audit.Append(new UsbAuditRecord(_nowUtc(), "ScanFailed", root)); }
                });
            }
        }
        catch
        {
            // A failing policy read or audit write never stops the watcher.
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _watcher?.Stop(); } catch { }
        _watcher?.Dispose();
        _watcher = null;
    }
}
