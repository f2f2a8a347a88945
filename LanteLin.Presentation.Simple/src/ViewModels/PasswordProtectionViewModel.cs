using LanteLin.Contracts;
using LanteLin.Ipc.Client;
using LanteLin.Presentation.Shared;
using LanteLin.Presentation.Simple.Views;

namespace LanteLin.Presentation.Simple.ViewModels;

/// <summary>
/// The one PP affordance in Simple mode: View, Configure, Change, Remove, and
/// Reset. It reads and mutates PP only through <see cref="IAuthorizationClient"/>
/// and owns no authorization state, so the view's entire reachable authorization
/// surface is <c>GetAuthorizationStatus / Configure / Change / Remove /
/// AdminReset</c>. Secrets live only in dialog-local strings; nothing here
/// retains a password.
/// </summary>
public sealed class PasswordProtectionViewModel : ViewModelBase
{
    /// <summary>The policy hint shown by every entry dialog.</summary>
    private const string PolicyHint = "Use at least 8 characters. Longer passphrases are stronger.";

    private readonly IAuthorizationClient _auth;
    private readonly Func<bool> _isElevated;
    private bool _isBusy;
    private bool _isConfigured;
    private bool _storageHealthy = true;
    private string _statusText = "Not read yet";
    private string _detailText = string.Empty;
    private string _message = string.Empty;

    /// <summary>Creates the view model. <paramref name="isElevated"/> defaults to
    /// "not elevated" so the administrator reset stays unavailable.</summary>
    public PasswordProtectionViewModel(IAuthorizationClient auth, Func<bool>? isElevated)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        // A null delegate falls back to a constant false, so CanAdminReset is never true unless
        // the caller supplies a real elevation check.
        _isElevated = isElevated ?? (static () => false);
        // Each command's CanExecute reads live properties, so every setter that feeds them calls
        // Requery; without that, WPF keeps the buttons in their old enabled state.
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(), () => !IsBusy);
        // Configure is offered only while PP is off and storage is healthy; Change and Remove need
        // it on. All three stay disabled while storage is unhealthy, whatever the last read said.
        ConfigureCommand = new RelayCommand(
            async () => await ConfigureAsync(), () => !IsBusy && !IsConfigured && StorageHealthy);
        ChangeCommand = new RelayCommand(
            async () => await ChangeAsync(), () => !IsBusy && IsConfigured && StorageHealthy);
        RemoveCommand = new RelayCommand(
            async () => await RemoveAsync(), () => !IsBusy && IsConfigured && StorageHealthy);
        // Reset ignores IsConfigured and StorageHealthy, so it stays reachable to recover from
        // unreadable storage.
        AdminResetCommand = new RelayCommand(
            async () => await AdminResetAsync(), () => !IsBusy && CanAdminReset);
    }

    /// <summary>Re-reads the service-owned PP posture.</summary>
    public RelayCommand RefreshCommand { get; }

    /// <summary>Enables PP: non-empty new secret + confirmation, posture shown.</summary>
    public RelayCommand ConfigureCommand { get; }

    /// <summary>Changes the PP secret: current + non-empty new + confirmation.</summary>
    public RelayCommand ChangeCommand { get; }

    /// <summary>Removes PP: current secret plus an in-application confirmation dialog.</summary>
    public RelayCommand RemoveCommand { get; }

    /// <summary>Removes PP without the current secret. Available only while the
    /// process is elevated.</summary>
    public RelayCommand AdminResetCommand { get; }

    /// <summary>True while a read or mutation is awaiting the service.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) { Requery(); } }
    }

    /// <summary>Whether PP is currently configured.</summary>
    public bool IsConfigured
    {
        get => _isConfigured;
        // StatusText is raised here as well, because the display text depends on this flag.
        private set { if (SetProperty(ref _isConfigured, value)) { OnPropertyChanged(nameof(StatusText)); Requery(); } }
    }

    /// <summary>
    /// Whether the protected storage is healthy. When false we neither assert "On"
    /// nor "Off" -- the status is "Unavailable" and the protected actions are
    /// disabled (Refresh/AdminReset remain reachable for diagnostics and recovery).
    /// </summary>
    public bool StorageHealthy
    {
        get => _storageHealthy;
        private set
        {
            if (SetProperty(ref _storageHealthy, value))
            {
                OnPropertyChanged(nameof(StatusText));
                Requery();
            }
        }
    }

    /// <summary>"On", "Off", "Checking…", "Unavailable", or "Not read yet" before a read.</summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    /// <summary>Service's one persisting safety line (lockout / last changed).</summary>
    public string DetailText { get => _detailText; private set => SetProperty(ref _detailText, value); }

    /// <summary>Last operation outcome shown to the user.</summary>
    public string Message { get => _message; private set => SetProperty(ref _message, value); }

    /// <summary>
    /// Whether the administrator reset can run NOW, determined by live process
    /// elevation. Always a real Boolean -- never a persisted flag.
    /// </summary>
    public bool CanAdminReset => _isElevated();

    /// <summary>
    /// The reset hint: elevation guidance while not elevated, the consequence
    /// line once elevated.
    /// </summary>
    public string AdminResetHint => CanAdminReset
        ? "Reset removes Password Protection without the current password (administrators only). All outstanding authorizations are invalidated and the action is audited."
        : "Run LanteLin as administrator to reset Password Protection.";

    /// <summary>Re-reads the service-owned status and refreshes the display.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            // The "Checking…" text is replaced on both paths: by the read result on success, or by
            // "Unavailable" in the catch.
            StatusText = "Checking…";
            // ConfigureAwait(true) resumes on the UI thread, because the bound properties set
            // below raise PropertyChanged.
            var status = (await _auth.GetAuthorizationStatusAsync(CancellationToken.None).ConfigureAwait(true)).Status;
            IsConfigured = status.Configured;
            StorageHealthy = status.StorageHealthy;
            // Unhealthy storage takes precedence over Configured, so no "On" or "Off" claim is
            // made from storage that could not be trusted.
            StatusText = !status.StorageHealthy ? "Unavailable" : status.Configured ? "On" : "Off";
            DetailText = BuildDetail(status);
        }
        catch (Exception exception)
        {
            // IsConfigured and StorageHealthy keep their last values on failure, so the command
            // states stay as they were while only the text reports the failure.
            StatusText = "Unavailable";
            DetailText = "Could not reach the service.";
            Message = exception.Message;
        }
        finally
        {
            // IsBusy is cleared in finally, so a failed read never leaves every command disabled.
            IsBusy = false;
        }
    }

    private static string BuildDetail(AuthorizationStatusDto status)
    {
        // The order of the checks matters: the storage state outranks lockout, and lockout
        // outranks Off and On. The lockout line appears only when a retry time is known.
        if (!status.StorageHealthy)
        {
            if (!string.IsNullOrWhiteSpace(status.Message))
            {
                return status.Message;
            }
            return "Password protection storage is unavailable. Protected changes are blocked until it recovers.";
        }
        if (status.LockedOut && status.RetryAfterUtc is { } retryAfter)
        {
            return $"Too many attempts. Try again after {retryAfter.ToLocalTime():t}.";
        }
        if (!status.Configured)
        {
            return "Off — protected security changes do not require a password.";
        }
        var changed = status.ChangedUtc is { } at ? $" Last changed {at.ToLocalTime():d}." : string.Empty;
        return "On — a password is required before supported security-weakening changes." + changed;
    }

    private async Task ConfigureAsync()
    {
        var secret = PasswordDialog.PromptNew(Owner(), "Configure Password Protection", PolicyHint);
        // A null result means the dialog was cancelled. Nothing is sent and no refresh happens.
        if (secret is null) { return; }
        await RunAsync(async () =>
        {
            var response = await _auth.ConfigureAuthorizationPasswordAsync(secret, CancellationToken.None).ConfigureAwait(true);
            Message = response.Message;
        }).ConfigureAwait(true);
    }

    private async Task ChangeAsync()
    {
        var pair = PasswordDialog.PromptChange(Owner(), "Change Password Protection password", PolicyHint);
        // The pattern both tests for null and unwraps the pair of current and new secrets.
        if (pair is not { } secrets) { return; }
        await RunAsync(async () =>
        {
            var response = await _auth.ChangeAuthorizationPasswordAsync(secrets.CurrentSecret, secrets.NewSecret, CancellationToken.None).ConfigureAwait(true);
            Message = response.Message;
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Remove asks for two consents. The warning must be accepted before the password is requested,
    /// and cancelling either step sends nothing.
    /// </summary>
    private async Task RemoveAsync()
    {
        // An explicit in-application confirmation precedes the current-password prompt.
        if (!PasswordDialog.Confirm(
                Owner(),
                "Remove Password Protection",
                "Removing Password Protection means supported security settings can be weakened through LanteLin without entering this password. A local administrator or SYSTEM-level process already retains control of the computer through Windows administration tools.\n\nContinue?"))
        {
            return;
        }

        var current = PasswordDialog.PromptSingle(Owner(), "Remove Password Protection", "Enter your current Password Protection password to remove it.");
        if (current is null) { return; }

        await RunAsync(async () =>
        {
            var response = await _auth.RemoveAuthorizationPasswordAsync(current, CancellationToken.None).ConfigureAwait(true);
            Message = response.Message;
        }).ConfigureAwait(true);
    }

    private async Task AdminResetAsync()
    {
        // While not elevated this is guidance, not an action.
        if (!_isElevated())
        {
            Message = "Run LanteLin as administrator to reset Password Protection.";
            return;
        }
        if (!PasswordDialog.Confirm(
                Owner(),
                "Administrator reset",
                "Administrator reset removes Password Protection WITHOUT the current password. It requires administrator elevation, invalidates all outstanding authorizations, and is recorded in the security audit.\n\nContinue?"))
        {
            return;
        }
        await RunAsync(async () =>
        {
            var response = await _auth.AdminResetAuthorizationAsync(CancellationToken.None).ConfigureAwait(true);
            Message = response.Message;
        }).ConfigureAwait(true);
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            IsBusy = true;
            // The previous outcome is cleared, so a stale message never sits beside a new attempt.
            Message = string.Empty;
            await action().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // A service or transport failure surfaces as the message text instead of escaping the
            // async command.
            Message = exception.Message;
        }
        finally
        {
            // The busy flag must be cleared before RefreshAsync, which sets it again itself. The
            // refresh runs after success and after failure, so the posture shown always reflects
            // the service's view after the mutation.
            IsBusy = false;
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    private static System.Windows.Window? Owner()
    {
        var window = System.Windows.Application.Current?.MainWindow;
        // An unloaded main window is not used as the owner, so the dialogs open without one rather
        // than being parented to a window that is not shown.
        return window is not null && window.IsLoaded ? window : null;
    }

    private void Requery()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        ConfigureCommand.RaiseCanExecuteChanged();
        ChangeCommand.RaiseCanExecuteChanged();
        RemoveCommand.RaiseCanExecuteChanged();
        AdminResetCommand.RaiseCanExecuteChanged();
    }
}
