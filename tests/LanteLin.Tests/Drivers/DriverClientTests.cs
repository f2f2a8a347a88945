/*
 * Checks how the real driver clients behave when their devices are not present on the machine.
 * Each client reports NotLoaded, returns no health, gives empty event drains and an empty process
 * set, and refuses to commit a filter batch. The test then builds a network evidence service over
 * the absent network client and expects an unavailable snapshot with no registered layers.
 */
using LanteLin.Contracts;
using LanteLin.Service.Drivers;

namespace LanteLin.Tests.Drivers;

public class DriverClientTests
{
    [Fact]
    public async Task Without_the_devices_the_clients_report_not_loaded_and_evidence_is_unavailable()
    {
        var kernel = new KernelDriverClient();
        var network = new NetworkEvidenceDriverClient();
        var prevention = new NetworkPreventionDriverClient();

        Assert.Equal(KernelDriverAvailability.NotLoaded, kernel.GetAvailability());
        Assert.Null(kernel.GetHealth());
        Assert.Empty(kernel.DrainEvents(16).Events);
        Assert.Empty(kernel.GetProcessSet().Pids);
        Assert.Equal(KernelDriverAvailability.NotLoaded, network.GetAvailability());
        Assert.Empty(network.DrainEvents(16).Events);
        Assert.Equal(KernelDriverAvailability.NotLoaded, prevention.GetAvailability());
        Assert.False(prevention.CommitBatch(Array.Empty<LanteLin.Kernel.Contracts.PreventionFilterSpec>(), Array.Empty<LanteLin.Kernel.Contracts.PreventionFilterSpec>()));

        var evidence = new NetworkEvidenceService(new NetworkEventReader(network), new UserModeTcpConnectionProvider(), 512);
        var snapshot = (await evidence.GetNetworkEvidenceAsync(new GetNetworkEvidenceRequest(), default)).Snapshot;
        Assert.False(snapshot.Available);
        Assert.Empty(snapshot.RegisteredLayers);
    }
}
