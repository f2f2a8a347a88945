/*
 * Records whether an installation identity could be observed: either an established id with an
 * empty cause, or an unavailable state with an empty id and a non-blank cause. The private
 * constructor forces creation through the two factories, which keep those pairings.
 */
namespace LanteLin.Core.Licensing.V2;

public sealed record InstallationIdentity
{
    private InstallationIdentity(
    bool established,
    string id,
    string cause)
    {
        IsEstablished =
            established;

        Id =
            id;

        Cause =
            cause;
    }

    public bool IsEstablished
    {
        get;
    }

    public string Id
    {
        get;
    }

    public string Cause
    {
        get;
    }

    public static InstallationIdentity Established(
        string id)
    {
        return new InstallationIdentity(
            true,
            id ?? throw new ArgumentNullException(nameof(id)),
            string.Empty);
    }

    public static InstallationIdentity Unavailable(
        string cause)
    {
        const bool established =
            false;

        const string id =
            "";

        // A null, empty or whitespace cause throws, so every unavailable identity carries a
        // reason.
        var reason =
            string.IsNullOrWhiteSpace(cause)
                ? throw new ArgumentException(
                    "A cause is required.",
                    nameof(cause))
                : cause;

        return new InstallationIdentity(
            established,
            id,
            reason);
    }
}
