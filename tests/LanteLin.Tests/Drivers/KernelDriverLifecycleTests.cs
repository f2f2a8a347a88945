/*
 * Tests how KernelDriverLifecycle settles under different drivers. Create wires one DriverPackage
 * into the identity gate's manifest, service and signature roles and into the lifecycle's
 * controller. It also wires one answering client into both the driver and platform roles, with
 * settings that request activation. It returns the evidence authority so tests can check whether
 * evidence was granted; each test calls Evaluate with a trigger and then reads the status.
 */
using LanteLin.Contracts;
using LanteLin.Service.Drivers;

namespace LanteLin.Tests.Drivers;

public class KernelDriverLifecycleTests
{
    private static (KernelDriverLifecycle Lifecycle, KernelEvidenceAuthority Authority) Create(DriverPackage package, AnsweringKernelClient client)
    {
        var authority = new KernelEvidenceAuthority();
        var lifecycle = new KernelDriverLifecycle(package, new KernelIdentityGate(package, package, package),
            new KernelCapabilityGate(client, client), client, authority, new KernelActivationAuthority(),
            new SettingsKernelActivationIntent(() => new LanteLin.Core.Settings.AppSettings { KernelDriver = new() { ActivationRequested = true } }));
        return (lifecycle, authority);
    }

    [Fact]
    public async Task Without_a_driver_it_settles_at_driver_absent()
    {
        // Uses the real clients and Windows services, so this test expects the driver service not
        // to be installed on the test machine.
        var client = new KernelDriverClient();
        using var lifecycle = new KernelDriverLifecycle(
            new KernelServiceController(),
            new KernelIdentityGate(new CanonicalManifestSource(), new KernelServiceController(), new WindowsAuthenticodeVerifier()),
            new KernelCapabilityGate(client, new WindowsPlatformEnvironment()),
            client, new KernelEvidenceAuthority(), new KernelActivationAuthority(),
            new SettingsKernelActivationIntent(() => throw new IOException("no settings")));

        lifecycle.Evaluate(LifecycleTrigger.ServiceStart);

        var status = (await new DriverStatusCommandHandler(lifecycle).GetStatusAsync(new GetDriverStatusRequest(), default)).Drivers.Single();
        Assert.Equal(DriverRuntimeState.DriverAbsent, status.RuntimeState);
        Assert.Equal(DriverScmState.Absent, status.ScmState);
        Assert.Equal(nameof(DriverReasonCode.ScmServiceAbsent), status.ReasonCode);
        Assert.False(status.EvidenceAuthorized);
    }

    [Fact]
    public void An_answering_driver_with_verified_identity_becomes_active_and_grants_evidence()
    {
        using var package = new DriverPackage();
        var (lifecycle, authority) = Create(package, new AnsweringKernelClient());
        // Create hands back a tuple, so the lifecycle is disposed in an explicit using block.
        using (lifecycle)
        {
            lifecycle.Evaluate(LifecycleTrigger.ServiceStart);

            var status = lifecycle.GetStatus();
            Assert.Equal(DriverRuntimeState.Active, status.RuntimeState);
            Assert.True(authority.IsGranted);
            Assert.Equal("1.2", status.DriverVersion);
            Assert.Equal(KernelDriverIdentity.ApprovedSignerAuthority, status.SignerAuthority);
            // Every gate step passes because the package and the client agree on hash, size,
            // signer, service config and callbacks.
            Assert.All(status.GateSteps, s => Assert.Equal(DriverGateOutcome.Passed, s.Outcome));
        }
    }

    [Fact]
    public void Repeated_readback_failures_hold_the_breaker_until_an_operator_start()
    {
        using var package = new DriverPackage();
        var client = new AnsweringKernelClient { CallbackMask = 0 };
        var (lifecycle, authority) = Create(package, client);
        using (lifecycle)
        {
            // Running one more ServiceStart evaluation than the threshold, each one failing the
            // callback readback, trips the breaker.
            for (int i = 0; i < KernelDriverLifecycle.CircuitBreakerThreshold + 1; i++) lifecycle.Evaluate(LifecycleTrigger.ServiceStart);
            Assert.Equal(nameof(DriverReasonCode.CircuitBreakerHold), lifecycle.GetStatus().ReasonCode);
            Assert.True(lifecycle.GetStatus().Held);

            // Restoring the mask fixes the readback, and the Start trigger below then clears the
            // hold.
            client.CallbackMask = LanteLin.Kernel.Contracts.KernelIoctl.CallbackProcess | LanteLin.Kernel.Contracts.KernelIoctl.CallbackImage;
            lifecycle.Evaluate(LifecycleTrigger.Start);
            Assert.Equal(DriverRuntimeState.Active, lifecycle.GetStatus().RuntimeState);
            Assert.True(authority.IsGranted);
        }
    }
}
