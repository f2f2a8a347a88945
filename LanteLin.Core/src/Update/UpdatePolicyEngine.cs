/*
 * Makes three decisions as switch expressions with a fallback arm: whether to install now, the
 * fixed UI text for each state, and the UI state for each install outcome. An unknown state reads
 * "Up to date" and an unknown install outcome maps to CouldNotVerify. UpdateOrchestrator uses the
 * install decision and outcome mapping, and UpdateStatus.Message uses the text.
 */
namespace LanteLin.Core.Update;

/// <summary>Pure, deterministic policy and copy decisions.</summary>
public static class UpdatePolicyEngine
{
    /// <summary>
    /// Automatic ignores approval and installs only when idle; Notify installs only when approved;
    /// any other policy never installs here.
    /// </summary>
    public static bool ShouldInstallNow(UpdatePolicy policy, bool userApproved, bool machineIdle)
        => policy switch
        {
            UpdatePolicy.Automatic => machineIdle,
            UpdatePolicy.Notify => userApproved,
            _ => false,
        };

    /// <summary>
    /// Exact, deterministic copy for each <see cref="UpdateUiState"/>.
    /// </summary>
    public static string Describe(UpdateUiState state) => state switch
    {
        UpdateUiState.UpToDate          => "Up to date",
        UpdateUiState.Checking          => "Checking for updates…",
        UpdateUiState.Downloading       => "Downloading update…",
        UpdateUiState.UpdateReady       => "Update ready",
        UpdateUiState.Installing        => "Installing update…",
        UpdateUiState.RestartRequired   => "Update installed. Restart required.",
        UpdateUiState.CouldNotVerify    => "Update couldn't be verified. No changes were made.",
        UpdateUiState.InstallIncomplete => "Update didn't complete. Your previous version is still in place.",
        _                               => "Up to date",
    };

    /// <summary>Maps an install outcome to its honest UX state. No ambiguous success.</summary>
    public static UpdateUiState FromInstall(UpdateInstallOutcome outcome) => outcome switch
    {
        UpdateInstallOutcome.Installed => UpdateUiState.UpToDate,
        UpdateInstallOutcome.InstalledRestartRequired => UpdateUiState.RestartRequired,
        UpdateInstallOutcome.InstallFailed => UpdateUiState.InstallIncomplete,
        _ => UpdateUiState.CouldNotVerify,
    };
}
