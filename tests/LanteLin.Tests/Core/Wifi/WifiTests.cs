/*
 * Tests Wi-Fi change detection, the polling monitor and the command handler. QueueScanner hands
 * out prepared scans in order, one per ScanAsync call, and Queue.Dequeue throws once they run out,
 * so each test supplies exactly as many scans as it triggers. WifiChangeDetector compares two
 * network lists, WifiMonitor keeps the last readable scan and collects changes, and the handler
 * runs a rescan through WifiScanService.
 */
using LanteLin.Core.Wifi;

namespace LanteLin.Tests.Core.Wifi;

public sealed class WifiTests
{
    private sealed class QueueScanner(params WifiScanData[] scans) : IWifiScanner
    {
        private readonly Queue<WifiScanData> _scans = new(scans);
        public Task<WifiScanData> ScanAsync(CancellationToken cancellationToken) => Task.FromResult(_scans.Dequeue());
    }

    private static WifiNetwork Net(string ssid, WifiSecurityType security, bool connected = false) =>
        new(ssid, "00:11:22:33:44:55", security, 80, connected, false);

    private static WifiScanData Scan(params WifiNetwork[] networks) => new(WifiProviderStatus.Available, networks, null);

    [Fact]
    public void Change_detection_reports_new_removed_weakened_and_connection_changes()
    {
        var before = new[] { Net("Home", WifiSecurityType.Wpa2Personal, connected: true), Net("Cafe", WifiSecurityType.Open) };
        var after = new[] { Net("home", WifiSecurityType.Wep), Net("Office", WifiSecurityType.Enterprise, connected: true) };

        var changes = WifiChangeDetector.Detect(before, after);

        // SSIDs match without regard to case, so Home becoming home is one network whose security
        // fell from WPA2 to WEP, and the change carries the new spelling.
        Assert.Contains(changes, c => c.Type == WifiChangeType.SecurityWeakened && c.Ssid == "home");
        Assert.Contains(changes, c => c.Type == WifiChangeType.NewNetwork && c.Ssid == "Office");
        Assert.Contains(changes, c => c.Type == WifiChangeType.RemovedNetwork && c.Ssid == "Cafe");
        Assert.Contains(changes, c => c.Type == WifiChangeType.ConnectedChanged && c.Detail == "Now connected to Office");
        // Enterprise to WPA Enterprise, WEP to Unknown and an unchanged connection are all
        // expected to report nothing.
        Assert.Empty(WifiChangeDetector.Detect(after, new[] { Net("Office", WifiSecurityType.WpaEnterprise, connected: true), Net("home", WifiSecurityType.Unknown) }));
    }

    [Fact]
    public async Task Monitor_keeps_changes_between_scans_and_skips_unreadable_scans()
    {
        var monitor = new WifiMonitor(new QueueScanner(
            Scan(Net("Home", WifiSecurityType.Wpa3Personal)),
            new WifiScanData(WifiProviderStatus.Unavailable, Array.Empty<WifiNetwork>(), null, "off"),
            Scan(Net("Home", WifiSecurityType.Open))), TimeSpan.FromSeconds(1));

        // The second scan is unavailable and skipped, so the third is compared with the first:
        // WPA3 to Open is the single change, and the empty scan reports no removals.
        for (var i = 0; i < 3; i++) await monitor.PollOnceAsync(CancellationToken.None);

        var change = Assert.Single(monitor.RecentChanges);
        Assert.Equal(WifiChangeType.SecurityWeakened, change.Type);
    }

    [Fact]
    public async Task Rescan_through_the_handler_assesses_networks_with_monitor_state()
    {
        var scanner = new QueueScanner(Scan(Net("Cafe", WifiSecurityType.Open), Net("Home", WifiSecurityType.Wpa2Personal, connected: true)));
        // The same scanner fills both scanner roles and holds one scan, so the rescan can call it
        // only once.
        var handler = new WifiCommandHandler(new WifiScanService(scanner, scanner, () => WifiMonitoringState.Active));

        var status = (await handler.RescanAsync(new LanteLin.Contracts.RescanWifiRequest(), CancellationToken.None)).Status;

        Assert.Equal(2, status.NetworkCount);
        Assert.Equal("Active", status.MonitoringState);
        // Home comes first even though the scan lists it second.
        Assert.Equal("Home", status.Networks[0].Ssid);
        // An open network is rated Danger.
        Assert.Equal("Danger", status.Networks.Single(n => n.Ssid == "Cafe").RiskLevel);
    }
}
