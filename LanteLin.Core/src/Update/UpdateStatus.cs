namespace LanteLin.Core.Update;

/// <summary>
/// UX state snapshot. <see cref="Message"/> is deterministic copy
/// presentables can bind directly.
/// </summary>
public sealed record UpdateStatus(
    UpdateUiState State,
    string? ReleaseId = null,
    string? AvailableVersion = null,
    string? DiagnosticDetail = null)
{
    /// <summary>
    /// The text depends only on State, so two statuses with the same state show the same message
    /// whatever their details.
    /// </summary>
    public string Message => UpdatePolicyEngine.Describe(State);
}
