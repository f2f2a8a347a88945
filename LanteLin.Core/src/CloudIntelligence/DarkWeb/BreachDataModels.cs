namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// A breach lookup request. The email is what the provider checks; the <see cref="CorrelationHandle"/>
/// is a local reference that ties results back to an account for evidence attribution. The email is
/// never put in evidence.
/// </summary>
public sealed record BreachRequest
{
    /// <summary>The account email being checked (trimmed).</summary>
    public string Email { get; }

    /// <summary>A stable local reference for this account (never the email).</summary>
    public string CorrelationHandle { get; }

    public BreachRequest(string email, string correlationHandle)
    {
        // Rejected up front so a request without a plausible email can never reach a provider.
        if (!DarkWebPrivacy.IsPlausibleEmail(email))
        {
            throw new ArgumentException("A breach request requires the user's own email identifier.", nameof(email));
        }

        if (string.IsNullOrWhiteSpace(correlationHandle))
        {
            // Only blankness is checked here; nothing in this constructor verifies that the handle
            // differs from the email.
            throw new ArgumentException("A local correlation handle is required (and must not be the email).", nameof(correlationHandle));
        }

        // Both values are stored trimmed, so handles differing only by surrounding spaces become
        // the same evidence key.
        Email = email.Trim();
        CorrelationHandle = correlationHandle.Trim();
    }
}

/// <summary>A single breach exposure reported by a provider for one account.</summary>
public sealed record BreachMatch
{
    public BreachMatch(string BreachName, DateTimeOffset? BreachDateUtc, IReadOnlyList<string> DataClasses)
    {
        this.BreachName = BreachName;
        this.BreachDateUtc = BreachDateUtc;
        this.DataClasses = DataClasses;
    }

    public string BreachName { get; init; }
    public DateTimeOffset? BreachDateUtc { get; init; }
    public IReadOnlyList<string> DataClasses { get; init; }

    public void Deconstruct(out string BreachName, out DateTimeOffset? BreachDateUtc, out IReadOnlyList<string> DataClasses)
    {
        BreachName = this.BreachName;
        BreachDateUtc = this.BreachDateUtc;
        DataClasses = this.DataClasses;
    }
}
