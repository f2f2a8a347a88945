using System.Net.Http.Headers;

namespace LanteLin.Cloud.Client;

/// <summary>
/// Authenticates requests with a bearer token supplied by a replaceable, application
/// owned acquisition delegate (for example, a wrapper around the Microsoft identity
/// libraries). The acquired token is never persisted by the gateway.
/// </summary>
public sealed class BearerTokenAuthenticationProvider : IAuthenticationProvider
{
    private readonly Func<CancellationToken, ValueTask<string>> _tokenFactory;

    /// <summary>Initializes the provider with an application supplied token factory.</summary>
    public BearerTokenAuthenticationProvider(Func<CancellationToken, ValueTask<string>> tokenFactory)
    {
        // The delegate is checked here, so AuthenticateAsync never fails later on a null factory.
        _tokenFactory = tokenFactory ?? throw new ArgumentNullException(nameof(tokenFactory));
    }

    /// <inheritdoc />
    public async Task AuthenticateAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The factory runs on every attempt and gets the per-attempt token, so a slow acquisition
        // counts against that attempt's timeout and a refreshed token reaches each retry.
        var token = await _tokenFactory(cancellationToken).ConfigureAwait(false);
        // This assignment replaces any Authorization header the request factory set instead of
        // adding a second one.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
}
