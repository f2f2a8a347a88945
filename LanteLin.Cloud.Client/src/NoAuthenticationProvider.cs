namespace LanteLin.Cloud.Client;

/// <summary>A no-op <see cref="IAuthenticationProvider"/> for unauthenticated endpoints.</summary>
public sealed class NoAuthenticationProvider : IAuthenticationProvider
{
    /// <summary>
    /// The constructor is private, so every caller shares Instance and the pipeline's default never
    /// allocates a new provider.
    /// </summary>
    private NoAuthenticationProvider() { }

    /// <summary>The shared singleton instance.</summary>
    public static readonly NoAuthenticationProvider Instance = new();

    /// <inheritdoc />
    public Task AuthenticateAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
