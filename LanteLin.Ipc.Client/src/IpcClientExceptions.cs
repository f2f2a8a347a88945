namespace LanteLin.Ipc.Client;

/// <summary>
/// The service cannot be reached: the pipe is not there, the connection broke, or the endpoint
/// failed the ownership check. Callers treat it as "disconnected".
/// </summary>
public sealed class ServiceUnavailableException : Exception
{
    public ServiceUnavailableException(string message)
        : base(message)
    {
    }

    public ServiceUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The service answered, but with Success=false (or with no payload); the message is the
/// service's error text.
/// </summary>
public sealed class IpcException : Exception
{
    public IpcException(string message)
        : base(message)
    {
    }
}
