namespace LanteLin.Cloud.Client;

/// <summary>
/// Classifies an exception as a transient transport failure eligible for retry. HTTP error
/// status codes are not exceptions in this gateway and are therefore never classified transient.
/// </summary>
public static class HttpTransientClassifier
{
    /// <summary>Returns <c>true</c> when the exception represents a transient transport failure.</summary>
    public static bool IsTransient(Exception ex) =>
        ex is HttpRequestException or IOException or TimeoutException;
}
