/*
 * Tests the USB command handler against a policy file and an audit log in a scratch folder. Two
 * policy writes go through one handler, then a second handler over the same files reads the policy
 * back, which shows the policy persists across instances. The fake inventory always reports one
 * device.
 */
using LanteLin.Contracts;
using LanteLin.Core.Usb;

namespace LanteLin.Tests.Core.Usb;

public sealed class UsbTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private sealed class FakeInventory : IUsbInventoryProvider
    {
        public IReadOnlyList<UsbDeviceDto> Get() => new[] { new UsbDeviceDto("USB\\VID_1", "Stick", true) };
    }

    [Fact]
    public async Task Policy_is_normalised_persisted_and_audited()
    {
        var policyPath = Path.Combine(_dir.Path, "usb", "policy.json");
        var handler = new UsbCommandHandler(new FakeInventory(), new UsbPolicyStore(policyPath),
            new UsbAuditStore(Path.Combine(_dir.Path, "usb", "audit.log")));

        // Lower-case "readonly" is normalised to "ReadOnly".
        var set = await handler.SetPolicyAsync(new SetUsbPolicyRequest(new UsbPolicyDto("readonly", false)), CancellationToken.None);
        // An unrecognised mode becomes "Allow", and the scan flag is kept as sent.
        var unknown = await handler.SetPolicyAsync(new SetUsbPolicyRequest(new UsbPolicyDto("Explode", true)), CancellationToken.None);
        var read = await new UsbCommandHandler(new FakeInventory(), new UsbPolicyStore(policyPath),
            new UsbAuditStore(Path.Combine(_dir.Path, "usb", "audit.log"))).GetPolicyAsync(new GetUsbPolicyRequest(), CancellationToken.None);
        var audit = await handler.GetAuditAsync(new GetUsbAuditRequest(0), CancellationToken.None);

        Assert.Equal("ReadOnly", set.Policy.Mode);
        Assert.Equal("Allow", unknown.Policy.Mode);
        Assert.Equal(new UsbPolicyDto("Allow", true), read.Policy);
        // The audit query returns a single entry, and it carries the second write's normalised
        // values.
        Assert.Equal("Mode=Allow, ScanOnInsert=True", Assert.Single(audit.Items).Detail);
        Assert.Single((await handler.GetInventoryAsync(new GetUsbInventoryRequest(), CancellationToken.None)).Devices);
    }
}
