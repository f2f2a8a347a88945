namespace LanteLin.Cloud.Client;

/// <summary>
/// Applies authentication to an outgoing request. The provider may inspect, obtain, or refresh
/// credentials but must not persist them; acquisition is the application's responsibility.
/// </summary>
public interface IAuthenticationProvider
{
    /// <summary>Authenticates the supplied request, mutating its headers as required.</summary>
    Task AuthenticateAsync(HttpRequestMessage request, CancellationToken cancellationToken);
}
