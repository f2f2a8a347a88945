namespace LanteLin.Core.Licensing;

/// <summary>
/// Durable attributes of this machine (never a MAC address or other ephemeral marks); null or
/// empty when none can be read.
/// </summary>
public interface IMachineAttributeSource
{
    IEnumerable<string>? GetDurableAttributes();
}
