namespace LanteLin.Cloud.Client;

/// <summary>Configuration for a cloud client instance.</summary>
/// <param name="BaseAddress">The service endpoint.</param>
/// <param name="MaxRetries">Maximum number of attempts, including the first.</param>
/// <param name="RequestTimeout">Per attempt timeout, or <c>null</c> for no per attempt limit.</param>
public sealed record CloudClientOptions(Uri? BaseAddress = null, int MaxRetries = 3, TimeSpan? RequestTimeout = null);
