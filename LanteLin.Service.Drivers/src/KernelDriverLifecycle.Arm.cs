namespace LanteLin.Service.Drivers;

public sealed partial class KernelDriverLifecycle
{
    /// <summary>
    /// The driver registers its callbacks when it loads and the contract has no arm request, so
    /// arming is confirming the started driver answers on its device; the read-back that follows
    /// checks the callbacks and health.
    /// </summary>
    private bool Arm() => _client.GetAvailability() == KernelDriverAvailability.Available;
}
