/*
 * Runs the Simple Mode window as a client of a background service. One named-pipe client object is
 * stored under every service interface the window uses. Commands send scans, quarantine actions,
 * settings, notification rules, licence activation, product updates and diagnostics requests to
 * it. InitializeAsync connects and, when connected, loads each panel, then starts a 250 ms
 * dispatcher timer. Each PollAsync tick reconnects when needed, reloads the panels after a
 * reconnect, sends heartbeat and idle reports, and reads the scan status. ApplyStatus turns that
 * status into progress and summary properties and triggers one quarantine and history reload per
 * finished job.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using System.Windows.Threading;
using LanteLin.Contracts;
using LanteLin.Ipc.Client;
using LanteLin.Presentation.Shared;

namespace LanteLin.Presentation.Simple.ViewModels;

/// <summary>
/// Shell state and commands for Simple Mode. Client-only: it talks to the service
/// over the named pipe.
/// </summary>
public sealed class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// The constructor assigns this field and the ten client fields below from the same pipe
    /// client, so every service call in this class goes through one object and one IsConnected
    /// flag.
    /// </summary>
    private readonly IScanControlClient _client;
    private readonly ILicenseClient _license;
    private readonly IQuarantineClient _quarantine;
    private readonly IScanHistoryClient _scanHistory;
    private readonly IClamAvStatusClient _clamAv;
    private readonly ITamperHardeningClient _tamperHardening;
    private readonly ISettingsClient _settings;
    private readonly IActionCenterClient _actionCenter;
    private readonly IDiagnosticsClient _diagnostics;
    private readonly IServiceControlClient _serviceControl;
    private readonly IProductUpdateClient _update;
    /// <summary>
    /// Runs password-guarded commands for RunProtectedAsync, calling PromptForAuthorizationAsync
    /// whenever the service asks for the password.
    /// </summary>
    private readonly ProtectedActionCoordinator _coordinator;
    /// <summary>
    /// Built in the constructor but not started there; InitializeAsync starts it and DisposeAsync
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    // Simple Mode edits the service's own setting list in place, so every setting
    // the service owns — including ones this surface has no control for — survives a
    // save untouched.
    private readonly SettingsEditor _editor = new();
    // Guarded, never resets in place: see ScanTerminalAcknowledgement.
    private readonly ScanTerminalAcknowledgement _scanTerminalAck = new();
    /// <summary>
    /// Re-entrancy guard for PollAsync: the dispatcher can raise a new tick while the previous poll
    /// is still awaiting the pipe, and that tick returns at once, so at most one poll runs at a
    /// time.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// The job id sent with every status read and cancel request. It is Guid.Empty until a scan
    /// starts or the service reports a running or paused job.
    /// </summary>
    private Guid _jobId;
    // The job whose terminal result has already been reloaded — keeps a one-shot
    // refresh from re-firing on every poll once the status settles into Completed.
    private Guid _refreshedForJobId;
    /// <summary>
    /// False until InitializeAsync has done its own first load. Until then PollAsync skips the
    /// reconnect reload, the heartbeat and the activity report.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// The connection state seen on the previous poll. A false-to-true change after initialisation
    /// triggers the reload block in PollAsync.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// Counts connected polls; it resets to zero each time it reaches HeartbeatTickInterval.
    /// </summary>
    private int _heartbeatTicks;
    // 250 ms poll × 40 = ~10 s heartbeat.
    private const int HeartbeatTickInterval = 40;

    /// <summary>
    /// 120 ticks × 250 ms = 30 s between idle-time reports to the update client.
    /// </summary>
    private const int ActivityTickInterval = 120;
    /// <summary>
    /// Starting at the interval makes the first connected poll report at once: 120 + 1 = 121 ≥ 120,
    /// instead of waiting 30 s.
    /// </summary>
    private int _activityTicks = ActivityTickInterval;

    private bool _isConnected;
    /// <summary>
    /// Matches the disconnected text in SetConnected, so the label is unchanged if the first
    /// connection attempt fails.
    /// </summary>
    private string _connectionText = "Service: Not connected (is LanteLin.Service running?)";
    /// <summary>
    /// This field and the four counters below are raw copies of the last polled status. Only
    /// ApplyStatus writes them, and the summary and acknowledgement properties read them.
    /// </summary>
    private ScanState _currentScanState;
    private Guid _currentScanJobId;
    private int _scanThreatsFound;
    private int _scanFilesScanned;
    private int _scanFilesUnscanned;
    private int _scanFilesSkipped;
    private bool _isRunning;
    private bool _isPaused;
    private bool _isScanIndeterminate;
    private int _progressPercent;
    private string _progressText = string.Empty;
    private string _statusMessage = string.Empty;

    // Captured at scan start: on a status for another job the summary says "Scan"
    // rather than attributing it to the type of the most recent request.
    private Guid _startedJobId;
    /// <summary>
    /// Null until this window starts a scan; once set, TerminalScanName can name the scan kind.
    /// </summary>
    private ScanType? _startedScanType;

    private string _footerMessage = string.Empty;
    private string _windowsSecurityMessage = string.Empty;
    private string _cardActionMessage = string.Empty;
    private string _updateStatusText = "Up to date";
    /// <summary>
    /// Release id from the last update status. ApplyUpdateStatus overwrites it every time, so a
    /// status without an id disables InstallUpdateCommand again.
    /// </summary>
    private string? _updateReleaseId;

    /// <summary>
    /// Creates the real pipe client and passes it to the private constructor.
    /// </summary>
    public ShellViewModel()
        : this(new NamedPipeScanControlClient())
    {
    }

    /// <summary>
    /// Takes the concrete client so a single instance can be stored under every interface field and
    /// passed to each child view model.
    /// </summary>
    private ShellViewModel(NamedPipeScanControlClient client)
    {
        _client = client;
        _license = client;
        _quarantine = client;
        _scanHistory = client;
        _clamAv = client;
        _tamperHardening = client;
        _settings = client;
        _actionCenter = client;
        _diagnostics = client;
        _serviceControl = client;
        _update = client;
        // The coordinator gets the same client twice, once for each of its two parameters.
        _coordinator = new ProtectedActionCoordinator(client, client);
        // Elevation is passed as a delegate, so the child reads IsElevatedProcess when it needs
        // it; the value itself is computed once per process.
        PasswordProtection = new PasswordProtectionViewModel(client, () => IsElevatedProcess);
        // Composition: Protection composes the service-owned coordinator — no
        // service transition logic is reinvented here (governance §13.4).
        Protection = new ProtectionViewModel(
            new SimpleProtectionCoordinator(client, client, client, client, client, client),
            new SimpleScheduleProjection(client));
        // All four start commands need a connection and no running scan. IsRunning follows the
        // polled status, so a scan reported by the service also disables them.
        StartQuickScanCommand = new RelayCommand(
            async () => await StartScanAsync(ScanType.Quick),
            () => IsConnected && !IsRunning);
        StartFullScanCommand = new RelayCommand(
            async () => await StartScanAsync(ScanType.Full),
            () => IsConnected && !IsRunning);
        StartUsbScanCommand = new RelayCommand(
            async () => await StartScanAsync(ScanType.Removable),
            () => IsConnected && !IsRunning);
        // SelectedScanType is read when the command runs, not when it is created, so the current
        // picker choice is used.
        StartSelectedScanCommand = new RelayCommand(
            async () => await StartScanAsync(SelectedScanType),
            () => IsConnected && !IsRunning);
        // Connection is the only condition; a definition update can start while a scan runs.
        UpdateDefinitionsCommand = new RelayCommand(
            async () => await UpdateDefinitionsAsync(),
            () => IsConnected);
        // No CanExecute predicate; ExecuteCardActionAsync itself ignores a null card or an empty
        // action key.
        CardActionCommand = new RelayCommand<HomeCard>(
            async card => await ExecuteCardActionAsync(card));
        CheckUpdatesCommand = new RelayCommand(
            async () => await CheckUpdatesAsync(), () => IsConnected);
        // Install is enabled only while ApplyUpdateStatus has stored a non-empty release id.
        InstallUpdateCommand = new RelayCommand(
            async () => await InstallUpdateAsync(),
            () => IsConnected && !string.IsNullOrEmpty(_updateReleaseId));
        // Needs no connection, because it only hands a URI to the shell.
        OpenExploitProtectionCommand = new RelayCommand(() =>
        {
            // Deep links are the supported path for Windows Security — no reverse
            // engineering. The user enables the mitigations there, then re-checks.
            OpenWindowsSecurity("windowsdefender://exploitguard");
            WindowsSecurityMessage = "Windows Security opened. After enabling the mitigations, use Check again.";
        });
        // Saving waits until the editor reports observed settings, so it is offered only after a
        // settings read has filled it.
        SaveSettingsCommand = new RelayCommand(
            async () => await SaveSettingsAsync(),
            () => IsConnected && SettingsObserved);
        // NotificationsObserved becomes true only after LoadNotificationRulesAsync succeeds, so
        // rules are never saved before they have been read.
        SaveNotificationRulesCommand = new RelayCommand(
            async () => await SaveNotificationRulesAsync(),
            () => IsConnected && NotificationsObserved);
        ExportDiagnosticsCommand = new RelayCommand(
            async () => await ExportDiagnosticsAsync(),
            () => IsConnected);
        CancelScanCommand = new RelayCommand(
            async () => await CancelScanAsync(),
            () => IsConnected && IsRunning);
        // No predicate; acknowledging simply records the current job id, whatever its state.
        AcknowledgeScanTerminalCommand = new RelayCommand(AcknowledgeScanTerminal);
        RefreshQuarantineCommand = new RelayCommand(
            async () => await RefreshQuarantineAsync(),
            () => IsConnected);
        // Needs a selection; the SelectedQuarantineItem setter re-raises this command's state when
        // the selection changes.
        RestoreAndStopFlaggingCommand = new RelayCommand(
            async () => await RestoreAndStopFlaggingAsync(),
            () => IsConnected && SelectedQuarantineItem is not null);
        RefreshActivationCommand = new RelayCommand(
            async () => await RefreshActivationAsync(),
            () => IsConnected);
        ContinueTrialNoticeCommand = new RelayCommand(
            async () => await ContinueTrialNoticeAsync(),
            () => IsConnected);
        // Expands the licence section, then asks the host to show the Settings page. With no
        // handler attached, only the expansion flag changes.
        OpenLicenceCommand = new RelayCommand(() =>
        {
            IsLicenceSectionExpanded = true;
            NavigateToPageRequested?.Invoke("Settings");
        });
        ActivateOnlineCommand = new RelayCommand(
            async () => await ActivateOnlineAsync(),
            () => IsConnected && !string.IsNullOrWhiteSpace(LicenseKeyInput));
        GenerateOfflineRequestCommand = new RelayCommand(
            async () => await GenerateOfflineRequestAsync(),
            () => IsConnected);
        // Needs no connection, because it only writes text already held locally to a file.
        SaveOfflineRequestCommand = new RelayCommand(
            SaveOfflineRequest,
            () => !string.IsNullOrWhiteSpace(OfflineRequestOutput));
        ImportCertificateCommand = new RelayCommand(
            async () => await ImportCertificateAsync(),
            () => IsConnected && !string.IsNullOrWhiteSpace(CertificateInput));
        ImportActivationFileCommand = new RelayCommand(
            async () => await ImportActivationFileAsync(),
            () => IsConnected);
        // Compares against the exact state text the service reports; any other state, such as a
        // trial, keeps removal disabled.
        RemoveLicenceCommand = new RelayCommand(
            async () => await RemoveLicenceConfirmedAsync(),
            () => IsConnected && ActivationState == "Active");

        // PollAsync catches every exception it raises, so this async event handler does not pass
        // failures to the dispatcher.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public ProtectionViewModel Protection { get; }

    public string ProductName => SimpleProduct.Current.DisplayName;

    /// <summary>
    /// When the value changes, every command predicate is queried again, because most of them
    /// depend on the connection.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (SetProperty(ref _isConnected, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string ConnectionText
    {
        get => _connectionText;
        private set => SetProperty(ref _connectionText, value);
    }

    /// <summary>
    /// The one place that sets the connection flag and its label together, so the two cannot
    /// disagree.
    /// </summary>
    private void SetConnected(bool connected)
    {
        IsConnected = connected;
        ConnectionText = connected
            ? "Service: Connected"
            : "Service: Not connected (is LanteLin.Service running?)";
    }

    /// <summary>
    /// A change also notifies IsNotScanning, which is derived from the same field, and re-queries
    /// the commands that depend on a running scan.
    /// </summary>
    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (SetProperty(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(IsNotScanning));
                RaiseCommandStates();
            }
        }
    }

    public bool IsNotScanning => !_isRunning;

    public bool IsPaused
    {
        get => _isPaused;
        private set => SetProperty(ref _isPaused, value);
    }

    public bool IsScanIndeterminate
    {
        get => _isScanIndeterminate;
        private set => SetProperty(ref _isScanIndeterminate, value);
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// The outcome of the scan in a terminal state is shown once, to the session that
    /// read it, and then goes — see ScanTerminalAcknowledgement.
    /// </summary>
    public bool HasUnacknowledgedScanTerminal =>
        _scanTerminalAck.ShouldPresent(_currentScanState, _currentScanJobId);

    /// <summary>The kind of scan just finished, for the terminal summary. Colloquial
    /// "scan", never "job" — and deliberately not attributed to a kind this session
    /// never started for a scan it never saw begin.</summary>
    private string TerminalScanName
    {
        get
        {
            // The kind is named only when the reported job is the one this window started. For
            // example, after starting a Quick scan with id A, a status for A reads "Quick scan",
            // while a status for another job B reads "Scan".
            if (_startedScanType is { } t && _currentScanJobId == _startedJobId)
            {
                return ScanTypeName(t);
            }
            return "Scan";
        }
    }

    /// <summary>
    /// The one scan-terminal sentence — shown exactly once per scan.
    /// </summary>
    public string ScanTerminalSummary => _currentScanState switch
    {
        ScanState.Completed when _scanThreatsFound > 0
            => $"{TerminalScanName} finished — {_scanThreatsFound} threat(s) found and handled by the service.",
        ScanState.Completed when _scanFilesUnscanned > 0
            => $"{TerminalScanName} finished. Nothing found in what could be examined; {_scanFilesUnscanned} file(s) could not be conclusively scanned.",
        ScanState.Completed
            => $"{TerminalScanName} finished — {_scanFilesScanned} file(s) checked, nothing found.",
        ScanState.Cancelled => "Scan stopped. Coverage was partial, so no conclusion was drawn.",
        ScanState.Failed => "The scan did not complete.",
        ScanState.DetectorUnavailable
            => "Scan incomplete — nothing was determined, because the detection engine was unavailable. This is not a clean result.",
        _ => string.Empty,
    };

    public RelayCommand StartQuickScanCommand { get; }
    public RelayCommand StartFullScanCommand { get; }
    public RelayCommand StartUsbScanCommand { get; }
    public RelayCommand StartSelectedScanCommand { get; }
    public RelayCommand CancelScanCommand { get; }
    public RelayCommand AcknowledgeScanTerminalCommand { get; }
    public RelayCommand UpdateDefinitionsCommand { get; }

    /// <summary>Starts a custom scan of the given path.</summary>
    public async Task StartCustomScanAsync(string path)
    {
        // Sets the path and the picker first, so the view shows the Custom choice and its path
        // box, then takes the same validated path as a button-started scan.
        CustomPath = path;
        SelectedScanType = ScanType.Custom;
        await StartScanAsync(ScanType.Custom);
    }

    private int _filesScannedLive;
    public int FilesScannedLive
    {
        get => _filesScannedLive;
        private set => SetProperty(ref _filesScannedLive, value);
    }

    /// <summary>
    /// Uses the same naming rule as the terminal summary; ApplyStatus raises its change on every
    /// poll.
    /// </summary>
    public string CurrentScanTitle => TerminalScanName;
    private string _lastScanText = "Not read yet";
    public string LastScanText
    {
        get => _lastScanText;
        private set => SetProperty(ref _lastScanText, value);
    }

    /// <summary>
    /// Reads up to 10 runs with a 5-second limit and takes the first run as the latest, relying on
    /// the order the service returns. The summary shows the day name, day, month, 24-hour time and
    /// a thousands-separated file count.
    /// </summary>
    private async Task RefreshLastScanAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var history = await _scanHistory.GetScanHistoryAsync(10, cts.Token);
            var latest = history.Runs.FirstOrDefault();
            LastScanText = latest is null
                ? "No scans yet"
                : $"{latest.CompletedAt.ToLocalTime():ddd d MMM, HH:mm} · {latest.FilesScanned:N0} files";
            // The list is rebuilt from scratch on each successful read, so it mirrors the
            // service's history and never collects duplicates.
            RecentScans.Clear();
            foreach (var run in history.Runs)
            {
                // Switch arms are tested in order, so Completed with threats is matched before
                // plain Completed. Failed and any unlisted state fall to "Did not complete".
                var (outcome, kind) = run.FinalState switch
                {
                    ScanState.Completed when run.ThreatsFound > 0 => ($"{run.ThreatsFound} threat(s)", "Warn"),
                    ScanState.Completed => ("No threats found", "Good"),
                    ScanState.Cancelled => ("Stopped", "Neutral"),
                    ScanState.DetectorUnavailable => ("Nothing determined", "Warn"),
                    _ => ("Did not complete", "Warn"),
                };
                RecentScans.Add(new RecentScanRow(
                    run.CompletedAt.ToLocalTime().ToString("ddd d MMM, HH:mm"),
                    ScanTypeName(run.Type), outcome, kind,
                    $"{run.FilesScanned:N0} files"));
            }
            // The collection raises its own item events; this also notifies bindings that read the
            // RecentScans property itself.
            OnPropertyChanged(nameof(RecentScans));
            // Set only after a successful read and never cleared, so the view can tell "no history
            // yet" apart from "not read".
            RecentScansObserved = true;
        }
        catch
        {
            // Any failure, including the 5-second timeout, resets only the summary text.
            LastScanText = "Not read yet";
        }
    }

    public string FooterMessage
    {
        get => _footerMessage;
        private set => SetProperty(ref _footerMessage, value);
    }

    public RelayCommand<HomeCard> CardActionCommand { get; }
    public RelayCommand OpenExploitProtectionCommand { get; }
    public string WindowsSecurityMessage
    {
        get => _windowsSecurityMessage;
        private set => SetProperty(ref _windowsSecurityMessage, value);
    }

    public string CardActionMessage
    {
        get => _cardActionMessage;
        private set => SetProperty(ref _cardActionMessage, value);
    }

    /// <summary>
    /// Every card action is an already-allowlisted OperationKey execution
    /// (governance §13.1) — nothing is invented, repairs are delegated to
    /// Settings or the service's own paths.
    /// </summary>
    private async Task ExecuteCardActionAsync(HomeCard card)
    {
        // An empty key marks a card that has no action.
        if (card is null || card.ActionKey.Length == 0)
        {
            return;
        }
        // Cleared first so the result of an earlier action is not shown while this one runs.
        CardActionMessage = string.Empty;
        try
        {
            switch (card.ActionKey)
            {
                // UpdateDefinitionsAsync writes FooterMessage on both success and failure, so
                // copying it shows the card the same outcome.
                case "update-definitions":
                    await UpdateDefinitionsAsync();
                    CardActionMessage = FooterMessage;
                    break;
                case "harden":
                    // The hardening request has 30 seconds; a timeout is caught below and shown as
                    // a failed action.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    {
                        // Outcome strings other than the three listed fall to the generic message.
                        // Every branch ends with a re-check, because the card's colour comes only
                        // from the next observation.
                        var outcome = await _tamperHardening.ApplySelfDefenseHardeningAsync(cts.Token);
                        CardActionMessage = outcome.Overall switch
                        {
                            "Applied" => "Self-Defence strengthened. Re-checking protection…",
                            "NeedsElevation" => "Windows refused the permission repair — the LanteLin service does not have the rights it needs. Re-checking protection…",
                            "NotFound" => "Nothing repairable was found. Re-checking protection…",
                            _ => "The repair could not be completed. Details were recorded in the service log (Settings → Support → Export diagnostics). Re-checking protection…",
                        };
                        // Guided repair ends with a verification scan: the card turns
                        // green only when the fresh Audit confirms recovery — never by
                        // flipping UI state here.
                        await Protection.ObserveAsync(true);
                    }
                    break;
                case "open-windows-firewall":
                    OpenWindowsSecurity("windowsdefender://network");
                    CardActionMessage = "Windows Security opened. After turning the firewall on, use Check again.";
                    break;
                // Product-code lookup and launch run locally; only the final repair needs the
                // Windows Installer engine.
                case "repair-install":
                    // Delegate to Windows Installer's own repair: locate the installed
                    // ProductCode by its UpgradeCode and let msiexec elevate itself. A
                    // copy without Windows Installer registration has nothing to repair.
                    string? productCode = InstalledProductLocator.FindByUpgradeCode(
                        SimpleProduct.Current.UpgradeCode);
                    // No registered product for the upgrade code means the app was not installed
                    // through Windows Installer, so the user is sent to the Windows Settings
                    // repair path instead.
                    if (productCode is null)
                    {
                        CardActionMessage = "The installed product could not be found in Windows Installer, so there is nothing to repair from here. " +
                            "If this copy was installed with the LanteLin installer, use Windows Settings → Installed apps → " +
                            $"{SimpleProduct.Current.DisplayName} → Modify/Repair.";
                    }
                    else
                    {
                        // msiexec /fa reinstalls all of the product's files. Shell execute lets
                        // msiexec ask for elevation itself. The process is not waited on, so the
                        // message below appears while the repair is still running.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", $"/fa {productCode}")
                        { UseShellExecute = true });
                        CardActionMessage = "Windows Installer repair started (administrator approval may be required). " +
                            "When it finishes, use Check again — the card turns green only when a fresh audit confirms recovery.";
                    }
                    // An unrecognised action key matches no case and leaves the message empty.
                    break;
            }
        }
        catch (Exception exception)
        {
            // Covers the hardening call, the installer lookup and process launch failures alike.
            CardActionMessage = "The action failed: " + exception.Message;
        }
    }

    /// <summary>Check for updates — client only; interval stays engine authority.</summary>
    public RelayCommand CheckUpdatesCommand { get; }

    /// <summary>Shown only when a downloaded update is verified and ready.</summary>
    public RelayCommand InstallUpdateCommand { get; }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        private set => SetProperty(ref _updateStatusText, value);
    }

    /// <summary>
    /// Reads the service's current update state without starting a check. On failure the raw
    /// exception text is shown as the status.
    /// </summary>
    private async Task RefreshUpdateStatusAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _update.GetUpdateStatusAsync(cts.Token);
            ApplyUpdateStatus(response.Status);
        }
        catch (Exception exception)
        {
            UpdateStatusText = exception.Message;
        }
    }

    /// <summary>
    /// Allows up to five minutes for the check itself. Any failure, including the timeout, is
    /// replaced by a fixed, user-facing sentence.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        UpdateStatusText = "Checking for updates…";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var response = await _update.CheckForUpdatesAsync(cts.Token);
            ApplyUpdateStatus(response.Status);
        }
        catch (Exception)
        {
            UpdateStatusText = "Couldn't check for updates just now. Please try again later.";
        }
    }

    private async Task InstallUpdateAsync()
    {
        // Repeats the command's own condition, because the id can be cleared between enabling and
        // executing.
        if (string.IsNullOrEmpty(_updateReleaseId))
        {
            return;
        }

        UpdateStatusText = "Installing update…";
        // Any exception during install is read as the expected drop of the service connection, so
        // the user sees the restart message rather than an error.
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var response = await _update.InstallUpdateAsync(_updateReleaseId, cts.Token);
            ApplyUpdateStatus(response.Status);
        }
        catch (Exception)
        {
            // The service normally installs and restarts itself — the connection
            // dropping here is the expected result, not a failure.
            UpdateStatusText = "Updating now — the app will close while the new version installs. Restart your PC to finish.";
        }
    }

    /// <summary>
    /// Re-raises install availability, because that depends on the release id stored here rather
    /// than on connection state.
    /// </summary>
    private void ApplyUpdateStatus(UpdateStatusDto s)
    {
        UpdateStatusText = ComposeUpdateMessage(s);
        _updateReleaseId = s.ReleaseId;
        InstallUpdateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Known states get fixed wording; an unknown state shows the service's own message. Example:
    /// UpdateReady with version 2.1 gives "Version 2.1 is ready — click Install update."
    /// </summary>
    private static string ComposeUpdateMessage(UpdateStatusDto s) => s.State switch
    {
        "UpToDate" => "Up to date.",
        "Checking" => "Checking for updates…",
        "Downloading" => "Downloading update…",
        "UpdateReady" => string.IsNullOrEmpty(s.AvailableVersion)
            ? "An update is ready — click Install update."
            : $"Version {s.AvailableVersion} is ready — click Install update.",
        "Installing" => "Installing update…",
        "RestartRequired" => "Update installed. Restart your PC to finish.",
        "CouldNotVerify" => "That update couldn't be verified, so nothing was changed.",
        "InstallIncomplete" => "The update didn't complete. Your current version is still in place.",
        _ => s.Message,
    };

    /// <summary>
    /// Called without awaiting from PollAsync; failures are swallowed so an idle report can never
    /// disturb the poll.
    /// </summary>
    private async Task SafeReportActivityAsync(long idleMilliseconds)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _update.ReportUserActivityAsync(idleMilliseconds, cts.Token);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Shell execute is required for the OS to launch the handler registered for a URI scheme
    /// rather than treating it as a file.
    /// </summary>
    private static void OpenWindowsSecurity(string uri)
    {
        // windowsdefender:// is the public, supported hand-off to Windows Security.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
    }

    /// <summary>
    /// The 10-second limit covers only starting the update; the message says it started, and
    /// Protection is re-observed so the current state is read again.
    /// </summary>
    private async Task UpdateDefinitionsAsync()
    {
        try
        {
            FooterMessage = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _clamAv.UpdateClamAvDefinitionsAsync(cts.Token);
            FooterMessage = "Definition update started. Use Check again in a few minutes to re-read the state.";
            await Protection.ObserveAsync();
        }
        catch (Exception exception)
        {
            FooterMessage = "Could not start the definition update: " + exception.Message;
        }
    }

    /// <summary>
    /// The array order is the order the picker shows the scan kinds.
    /// </summary>
    public IReadOnlyList<ScanTypeOption> ScanTypeOptions { get; } = new[]
    {
        new ScanTypeOption(ScanType.Quick, "Quick", "\uE945", "Downloads, Desktop, temporary files and startup locations — not the whole PC."),
        new ScanTypeOption(ScanType.Full, "Full", "\uEDA2", "All fixed drives. This can take a while."),
        new ScanTypeOption(ScanType.Custom, "Custom folder", "\uE8B7", "The folder or file you choose."),
        new ScanTypeOption(ScanType.Removable, "USB drive", "\uE88E", "Connected USB and other removable drives."),
    };

    private ScanType _selectedScanType;
    public ScanType SelectedScanType
    {
        get => _selectedScanType;
        set
        {
            // Raised only when SetProperty reports a change, so the path box's visibility follows
            // the picker.
            if (SetProperty(ref _selectedScanType, value))
            {
                // the textbox's visibility tracks the Custom-folder choice — the
                // one field that needs a path, not the whole machine.
                OnPropertyChanged(nameof(IsCustomPath));
            }
        }
    }

    public bool IsCustomPath => _selectedScanType == ScanType.Custom;
    private string _customPath = string.Empty;
    /// <summary>Only meaningful (and only sent) for <see cref="ScanType.Custom"/> — a specific folder or file path.</summary>
    public string CustomPath
    {
        get => _customPath;
        set => SetProperty(ref _customPath, value);
    }

    /// <summary>
    /// Filled by RefreshLastScanAsync, newest entry first as delivered by the history read.
    /// </summary>
    public ObservableCollection<RecentScanRow> RecentScans { get; } = new();

    private bool _recentScansObserved;
    public bool RecentScansObserved
    {
        get => _recentScansObserved;
        private set => SetProperty(ref _recentScansObserved, value);
    }

    /// <summary>
    /// Records the job whose outcome was shown, then re-evaluates the flag so the summary
    /// disappears at once rather than on the next poll.
    /// </summary>
    private void AcknowledgeScanTerminal()
    {
        _scanTerminalAck.Acknowledge(_currentScanJobId);
        OnPropertyChanged(nameof(HasUnacknowledgedScanTerminal));
    }

    /// <summary>
    /// Validation runs only for Custom scans; other kinds send a null path and let the service
    /// choose the locations.
    /// </summary>
    private async Task StartScanAsync(ScanType type)
    {
        string? path = null;
        if (type == ScanType.Custom)
        {
            // Trimmed so pasted surrounding spaces are not treated as part of the path; a null
            // CustomPath counts as empty.
            path = (CustomPath ?? string.Empty).Trim();
            if (path.Length == 0)
            {
                StatusMessage = "Enter a folder or file path to scan, or click Browse.";
                return;
            }

            // An exception from the existence checks counts as not found, so a malformed path gets
            // the same message as a missing one.
            bool exists;
            try
            {
                exists = Directory.Exists(path) || File.Exists(path);
            }
            catch
            {
                exists = false;
            }

            // a non-existent path is a client-side problem worth stopping on now (a
            // service-side StartScan rejection for the same reason would read less
            // helpfully, as a service error rather than a local mistake).
            if (!exists)
            {
                StatusMessage = "That folder or file could not be found. Check the path and try again.";
                return;
            }
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The service gets 15 seconds to accept the request; the scan itself continues after
            // this returns.
            var response = await _client.StartScanAsync(
                new StartScanRequest(new ScanRequest(type, path)), cts.Token);
            // _jobId directs the next polls at the new job. _startedJobId and _startedScanType let
            // TerminalScanName name it. IsRunning is set now so the start commands disable before
            // the first poll confirms it.
            _jobId = response.JobId;
            _startedJobId = response.JobId;
            _startedScanType = type;
            IsRunning = true;
            StatusMessage = ScanTypeName(type) + " started.";
        }
        catch (ServiceUnavailableException)
        {
            // A lost service only flips the connection state; PollAsync's reconnect logic then
            // takes over.
            SetConnected(false);
        }
        catch (Exception exception)
        {
            StatusMessage = "Start failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Any kind other than Quick, Full or Custom, including Removable, gets the removable-media
    /// name.
    /// </summary>
    private static string ScanTypeName(ScanType type) => type switch
    {
        ScanType.Quick => "Quick scan",
        ScanType.Full => "Full scan",
        ScanType.Custom => "Custom scan",
        _ => "USB / removable media scan",
    };

    /// <summary>
    /// Cancels whichever job _jobId holds. Success means only that the request was accepted; the
    /// Cancelled state arrives through polling.
    /// </summary>
    private async Task CancelScanAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Before any scan _jobId is Guid.Empty, but the command is only enabled while
            // IsRunning is true.
            await _client.CancelScanAsync(new CancelScanRequest(_jobId), cts.Token);
            StatusMessage = "Cancel requested.";
        }
        catch (Exception exception)
        {
            StatusMessage = "Cancel failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Any successful status read proves the pipe works, so the window is marked connected here as
    /// well.
    /// </summary>
    private void ApplyStatus(ScanStatus status)
    {
        SetConnected(true);
        _currentScanState = status.State;
        _currentScanJobId = status.JobId;
        _scanThreatsFound = status.ThreatsFound;
        _scanFilesScanned = status.FilesScanned;
        _scanFilesUnscanned = status.FilesUnscanned;
        _scanFilesSkipped = status.FilesSkipped;
        FilesScannedLive = status.FilesScanned;
        // The three computed properties read the fields set just above, so they are notified only
        // after all the fields are updated.
        OnPropertyChanged(nameof(HasUnacknowledgedScanTerminal));
        OnPropertyChanged(nameof(ScanTerminalSummary));
        OnPropertyChanged(nameof(CurrentScanTitle));
        // Indeterminate while a running scan reports no percentage.
        IsScanIndeterminate = status.State == ScanState.Running && status.PercentComplete < 0;
        // A negative percentage means the service has none. For example, -1 gives 0 and
        // "Scanning…", while 42 gives 42 and "42%".
        ProgressPercent = status.PercentComplete < 0 ? 0 : status.PercentComplete;
        ProgressText = status.PercentComplete < 0
            ? "Scanning…"
            : $"{status.PercentComplete}%";
        // Running and Paused are tracked separately, so a paused scan leaves the start commands
        // enabled.
        IsRunning = status.State == ScanState.Running;
        IsPaused = status.State == ScanState.Paused;
        // "Paused" is never called completed — the engine keeps a distinct state.
        if (status.State is ScanState.Running or ScanState.Paused && status.JobId != Guid.Empty)
        {
            // The pattern's "or" binds inside "is", so this runs for a running or paused state
            // with a real id, making later polls and cancels follow that job.
            _jobId = status.JobId;
        }
        // _refreshedForJobId is set before the reloads start, so later polls of the same finished
        // job skip them. For example, job A completes: the first poll reloads, later polls skip,
        // and job B completing reloads again.
        if (ScanTerminalAcknowledgement.IsTerminal(status.State)
            && status.JobId != Guid.Empty
            && status.JobId != _refreshedForJobId)
        {
            // Refresh the single cross-surface truth once per completed job —
            // including quarantine, so a scan finding appears in Simple Mode too.
            _refreshedForJobId = status.JobId;
            // Both reloads start without being awaited so the poll returns promptly; each catches
            // its own exceptions.
            RefreshQuarantineAsync();
            RefreshLastScanAsync();
        }
    }

    /// <summary>
    /// Rebuilt on each refresh, newest detection first.
    /// </summary>
    public ObservableCollection<QuarantineItem> QuarantineItems { get; } = new();

    private QuarantineItem? _selectedQuarantineItem;
    public QuarantineItem? SelectedQuarantineItem
    {
        get => _selectedQuarantineItem;
        set
        {
            // Restore availability depends on the selection, so the command is re-queried here.
            if (SetProperty(ref _selectedQuarantineItem, value))
            {
                RestoreAndStopFlaggingCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _quarantineObserved;
    public bool QuarantineObserved
    {
        get => _quarantineObserved;
        private set => SetProperty(ref _quarantineObserved, value);
    }

    private string _quarantineMessage = string.Empty;
    public string QuarantineMessage
    {
        get => _quarantineMessage;
        private set => SetProperty(ref _quarantineMessage, value);
    }

    public RelayCommand RefreshQuarantineCommand { get; }
    public RelayCommand RestoreAndStopFlaggingCommand { get; }

    /// <summary>
    /// Read-only service projection (governance §13.1): lists quarantine metadata only.
    /// </summary>
    private async Task RefreshQuarantineAsync()
    {
        try
        {
            // Five seconds for the list read; on failure the previous list stays and only the
            // message changes.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await _quarantine.ListQuarantineAsync(cts.Token);
            QuarantineItems.Clear();
            // Items are shown in descending detection order, but the id bookkeeping below uses the
            // service's order.
            foreach (var item in response.Items.OrderByDescending(i => i.DetectedAt))
            {
                QuarantineItems.Add(item);
            }

            // Cross-surface freshness: any item that appeared since the last
            // projection was quarantined by some other trigger — the service's own
            // real-time path, or a scan this window did not itself initiate — so
            // say so rather than letting the list silently change.
            if (_quarantineSeeded)
            {
                // The first successful read only seeds the known ids. After that, each unseen id
                // raises one notification: known {a, b} and a new list {a, b, c} notify only for
                // c. Removed items disappear without a notification.
                foreach (var item in response.Items)
                {
                    if (!_knownQuarantineIds.Contains(item.Id))
                    {
                        NotificationRequested?.Invoke(
                            "Threat quarantined",
                            Path.GetFileName(item.OriginalPath) + " — " + item.ThreatName + " was moved to quarantine.");
                    }
                }
            }
            // The known set is replaced by the current list, so a deleted and later re-added id
            // would notify again.
            _knownQuarantineIds.Clear();
            foreach (var item in response.Items)
            {
                _knownQuarantineIds.Add(item.Id);
            }
            // Set after the first successful read; later reads compare against the stored ids.
            _quarantineSeeded = true;
            OnPropertyChanged(nameof(QuarantineItems));
            QuarantineObserved = true;
            QuarantineMessage = string.Empty;
        }
        catch (Exception exception)
        {
            QuarantineMessage = "Could not read quarantined threats: " + exception.Message;
        }
    }

    private async Task RestoreAndStopFlaggingAsync()
    {
        var item = SelectedQuarantineItem;
        if (item is null)
        {
            return;
        }
        try
        {
            // ExactFile scopes the exclusion to this one file, which is what the success message
            // below tells the user.
            var request = new RestoreQuarantineRequest(item.Id, false, null, true, ExclusionScope.ExactFile);
            // Goes through the password-guarded path, which may show one prompt per service round
            // within the 30-second limit.
            var result = await RunProtectedAsync(IpcCommand.RestoreQuarantine, request, TimeSpan.FromSeconds(30));
            // Two failure layers: the protected send itself, then the restore result inside its
            // payload. A missing payload counts as failure.
            if (!result.Success || string.IsNullOrEmpty(result.PayloadJson))
            {
                QuarantineMessage = result.Error ?? "Restore failed.";
                return;
            }
            var restore = IpcJson.Deserialize<RestoreQuarantineResponse>(result.PayloadJson);
            QuarantineMessage = restore.Result.Success
                ? "Restored. This exact file will no longer be flagged."
                : "Restore failed: " + restore.Result.Error;
            // Refreshed after the restore reply is read, whether or not the service restored the
            // file; send failures return earlier.
            await RefreshQuarantineAsync();
        }
        catch (Exception exception)
        {
            QuarantineMessage = "Restore failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Permanent delete — exposed from the quarantine list, where its consequence
    /// (the file is gone for good) is already in view; it only sends this one named request.
    /// </summary>
    public async Task DeleteSelectedQuarantineItemAsync()
    {
        // Deletion goes directly through the quarantine client, not through RunProtectedAsync.
        var item = SelectedQuarantineItem;
        if (item is null)
        {
            return;
        }
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var response = await _quarantine.DeleteQuarantineItemAsync(
                new DeleteQuarantineRequest(item.Id), cts.Token);
            QuarantineMessage = response.Result.Success ? "Deleted permanently." : "Delete failed: " + response.Result.Error;
            // Refreshes even after a rejected delete, so the list shows the service's actual
            // contents.
            await RefreshQuarantineAsync();
        }
        catch (Exception exception)
        {
            QuarantineMessage = "Delete failed: " + exception.Message;
        }
    }
    /// <summary>Child VM: password status/verify/change/remove + actionable re-auth.</summary>
    public PasswordProtectionViewModel PasswordProtection { get; }

    /// <summary>Whether this process runs elevated.</summary>
    public bool IsElevatedProcess => ElevatedProcess;

    /// <summary>
    /// Computed once when the type is first used; every instance shares the value.
    /// </summary>
    private static readonly bool ElevatedProcess = ComputeElevation();

    /// <summary>
    /// Any failure reading the current Windows identity is treated as not elevated.
    /// </summary>
    private static bool ComputeElevation()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prompts on the UI dispatcher for the service-issued question. Multi-prompt
    /// ceremonies pop one dialog per service round.
    /// </summary>
    private Task<string?> PromptForAuthorizationAsync(AuthorizationRequiredDto requirement, CancellationToken ct)
    {
        // The dialog runs queued on the UI dispatcher and completes the task when it closes, so
        // the caller can await the answer from any thread.
        var tcs = new TaskCompletionSource<string?>();
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The main window becomes the owner only once it is loaded; otherwise the dialog has
            // no owner.
            var dialogOwner = System.Windows.Application.Current?.MainWindow;
            var answer = LanteLin.Presentation.Simple.Views.PasswordDialog.PromptSingle(
                dialogOwner is { IsLoaded: true } ? dialogOwner : null,
                "Password protection",
                requirement.OperationDescription + "\n\n" + requirement.Reason +
                "\n\nEnter your Password Protection password to continue.");
            // TrySetResult completes the task with the dialog's answer for the waiting
            // coordinator.
            tcs.TrySetResult(answer);
        }));
        return tcs.Task;
    }

    /// <summary>
    /// Protected command with the UI's own deadline around the whole ceremony.
    /// </summary>
    private async Task<ProtectedSendResult> RunProtectedAsync<TRequest>(
        IpcCommand command, TRequest request, TimeSpan timeout)
    {
        // One deadline covers the whole exchange, including time the user spends typing in each
        // dialog.
        using var cts = new CancellationTokenSource(timeout);
        return await _coordinator.RunAsync(
            command, IpcJson.Serialize(request), PromptForAuthorizationAsync, cts.Token);
    }

    /// <summary>
    /// Comes from the editor, which becomes observed when LoadSettingsAsync or a successful save
    /// loads service settings into it.
    /// </summary>
    public bool SettingsObserved => _editor.HasObservedSettings;

    /// <summary>
    /// These setters write straight into the editor, so values are sent only by
    /// SaveSettingsCommand; nothing is saved as the user edits.
    /// </summary>
    public bool RealtimeEnabled
    {
        get => _editor.RealtimeEnabled;
        set
        {
            if (_editor.RealtimeEnabled != value)
            {
                _editor.RealtimeEnabled = value;
                OnPropertyChanged(nameof(RealtimeEnabled));
            }
        }
    }

    public bool ClamAvEnabled
    {
        get => _editor.ClamAvEnabled;
        set
        {
            if (_editor.ClamAvEnabled != value)
            {
                _editor.ClamAvEnabled = value;
                OnPropertyChanged(nameof(ClamAvEnabled));
            }
        }
    }

    public bool ScheduledScanEnabled
    {
        get => _editor.ScheduledScanEnabled;
        set
        {
            if (_editor.ScheduledScanEnabled != value)
            {
                _editor.ScheduledScanEnabled = value;
                OnPropertyChanged(nameof(ScheduledScanEnabled));
            }
        }
    }

    public IReadOnlyList<ScheduleFrequency> ScheduleFrequencies { get; } = new[]
    {
        ScheduleFrequency.Daily, ScheduleFrequency.Weekly, ScheduleFrequency.Monthly,
    };

    /// <summary>
    /// Every DayOfWeek value, in the enum's declared order.
    /// </summary>
    public IReadOnlyList<DayOfWeek> WeekDays { get; } = Enum.GetValues<DayOfWeek>();

    /// <summary>
    /// A frequency change also notifies the weekly and monthly flags, which show or hide the day
    /// pickers.
    /// </summary>
    public ScheduleFrequency ScheduledFrequency
    {
        get => _editor.ScheduledFrequency;
        set
        {
            if (_editor.ScheduledFrequency != value)
            {
                _editor.ScheduledFrequency = value;
                OnPropertyChanged(nameof(ScheduledFrequency));
                OnPropertyChanged(nameof(IsWeeklySchedule));
                OnPropertyChanged(nameof(IsMonthlySchedule));
            }
        }
    }

    public bool IsWeeklySchedule => _editor.ScheduledFrequency == ScheduleFrequency.Weekly;
    public bool IsMonthlySchedule => _editor.ScheduledFrequency == ScheduleFrequency.Monthly;

    public DayOfWeek ScheduledDayOfWeek
    {
        get => _editor.ScheduledDayOfWeek;
        set
        {
            if (_editor.ScheduledDayOfWeek != value)
            {
                _editor.ScheduledDayOfWeek = value;
                OnPropertyChanged(nameof(ScheduledDayOfWeek));
            }
        }
    }

    public int ScheduledDayOfMonth
    {
        get => _editor.ScheduledDayOfMonth;
        set
        {
            if (_editor.ScheduledDayOfMonth != value)
            {
                // Stored in the range 1–28, days every month has; for example 31 is stored as 28.
                _editor.ScheduledDayOfMonth = Math.Clamp(value, 1, 28);
                OnPropertyChanged(nameof(ScheduledDayOfMonth));
            }
        }
    }

    public int ScheduledHour
    {
        get => _editor.ScheduledHour;
        set
        {
            if (_editor.ScheduledHour != value)
            {
                // Stored in the range 0–23; for example 25 becomes 23 and -1 becomes 0.
                _editor.ScheduledHour = Math.Clamp(value, 0, 23);
                OnPropertyChanged(nameof(ScheduledHour));
            }
        }
    }

    public int ScheduledMinute
    {
        get => _editor.ScheduledMinute;
        set
        {
            if (_editor.ScheduledMinute != value)
            {
                // Stored in the range 0–59.
                _editor.ScheduledMinute = Math.Clamp(value, 0, 59);
                OnPropertyChanged(nameof(ScheduledMinute));
            }
        }
    }

    private string _settingsMessage = string.Empty;
    public string SettingsMessage
    {
        get => _settingsMessage;
        private set => SetProperty(ref _settingsMessage, value);
    }

    public RelayCommand SaveSettingsCommand { get; }

    private async Task LoadSettingsAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await _settings.GetSettingsAsync(cts.Token);
            // Replaces the editor's whole list with the service's, discarding unsaved edits.
            _editor.Load(response.Settings);
            RaiseSettingsEditorChanged();
            SettingsMessage = string.Empty;
        }
        catch (Exception exception)
        {
            SettingsMessage = "Settings could not be read: " + exception.Message;
        }
    }

    private async Task SaveSettingsAsync()
    {
        SettingsMessage = string.Empty;
        try
        {
            // The full service-owned list from the editor is sent, with this window's changes
            // applied to it.
            var result = await RunProtectedAsync(
                IpcCommand.SaveSettings, new SaveSettingsRequest(_editor.ToDto()), TimeSpan.FromSeconds(30));
            // Two failure layers: the protected send, then the service's own verdict inside the
            // payload.
            if (!result.Success || string.IsNullOrEmpty(result.PayloadJson))
            {
                SettingsMessage = result.Error ?? "The settings could not be saved.";
                return;
            }
            var response = IpcJson.Deserialize<SaveSettingsResponse>(result.PayloadJson);
            if (!response.Success)
            {
                SettingsMessage = response.Error ?? "The service rejected the settings.";
                return;
            }
            // Reloads what the service stored, so any adjustments it made show in the controls
            // right away.
            _editor.Load(response.Settings);
            RaiseSettingsEditorChanged();
            // e.g. with one adjustment "A" and a restart needed: "Saved. Adjusted: A. Takes full
            // effect after the LanteLin service restarts."
            SettingsMessage = "Saved."
                + (response.Adjustments.Count > 0
                    ? " Adjusted: " + string.Join("; ", response.Adjustments) + "."
                    : string.Empty)
                + (response.RestartRequired
                    ? " Takes full effect after the LanteLin service restarts."
                    : string.Empty);
        }
        catch (Exception exception)
        {
            SettingsMessage = "Save failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Notifies every property that reads the editor, because Load replaces them all at once.
    /// </summary>
    private void RaiseSettingsEditorChanged()
    {
        OnPropertyChanged(nameof(SettingsObserved));
        OnPropertyChanged(nameof(RealtimeEnabled));
        OnPropertyChanged(nameof(ClamAvEnabled));
        OnPropertyChanged(nameof(ScheduledScanEnabled));
        OnPropertyChanged(nameof(ScheduledFrequency));
        OnPropertyChanged(nameof(IsWeeklySchedule));
        OnPropertyChanged(nameof(IsMonthlySchedule));
        OnPropertyChanged(nameof(ScheduledDayOfWeek));
        OnPropertyChanged(nameof(ScheduledDayOfMonth));
        OnPropertyChanged(nameof(ScheduledHour));
        OnPropertyChanged(nameof(ScheduledMinute));
        SaveSettingsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Ordered from least to most severe; the service's value is shown as it stands.
    /// </summary>
    public IReadOnlyList<string> NotificationSeverities { get; } = new[] { "Info", "Low", "Medium", "High", "Critical" };

    private string _notificationMinSeverity = "Info";
    public string NotificationMinSeverity
    {
        get => _notificationMinSeverity;
        set
        {
            // Clears any earlier save message, so a status line never outlives the value it
            // described.
            if (SetProperty(ref _notificationMinSeverity, value))
            {
                NotificationsMessage = string.Empty;
                SaveNotificationRulesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _notificationsObserved;
    public bool NotificationsObserved
    {
        get => _notificationsObserved;
        private set => SetProperty(ref _notificationsObserved, value);
    }

    private string _notificationsMessage = string.Empty;
    public string NotificationsMessage
    {
        get => _notificationsMessage;
        private set => SetProperty(ref _notificationsMessage, value);
    }

    public RelayCommand SaveNotificationRulesCommand { get; }

    private async Task LoadNotificationRulesAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await _actionCenter.GetNotificationRulesAsync(cts.Token);
            // Assigned through the setter, which clears the message; the message line after it
            // runs second so it is not wiped.
            NotificationMinSeverity = response.Rules.MinSeverity;
            NotificationsObserved = true;
            NotificationsMessage = string.Empty;
        }
        catch (Exception exception)
        {
            NotificationsMessage = "Notification rules could not be read: " + exception.Message;
        }
    }

    private async Task SaveNotificationRulesAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _actionCenter.SetNotificationRulesAsync(NotificationMinSeverity, cts.Token);
            // Same order as in loading: the setter clears the message, then "Saved." or the
            // rejection is written.
            NotificationMinSeverity = response.Rules.MinSeverity;
            NotificationsMessage = response.Success ? "Saved." : "The service rejected the notification rules.";
        }
        catch (Exception exception)
        {
            NotificationsMessage = "Save failed: " + exception.Message;
        }
    }

    private string _serviceStatusText = "Not read yet";
    public string ServiceStatusText
    {
        get => _serviceStatusText;
        private set => SetProperty(ref _serviceStatusText, value);
    }

    private string _supportMessage = string.Empty;
    public string SupportMessage
    {
        get => _supportMessage;
        private set => SetProperty(ref _supportMessage, value);
    }

    public RelayCommand ExportDiagnosticsCommand { get; }

    /// <summary>
    /// Shows the state, followed by " — detail" only when the service gives a detail.
    /// </summary>
    private async Task LoadServiceStatusAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await _serviceControl.GetServiceStatusAsync(cts.Token);
            // For example, state Running with detail "ok" reads "Running — ok", and an empty
            // detail leaves just "Running".
            ServiceStatusText = $"{response.Status.State}"
                + (string.IsNullOrWhiteSpace(response.Status.Detail) ? "" : " — " + response.Status.Detail);
        }
        catch
        {
            ServiceStatusText = "Could not be read";
        }
    }

    private async Task ExportDiagnosticsAsync()
    {
        try
        {
            SupportMessage = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The bundle is fetched before the dialog opens; cancelling the dialog discards it and
            // writes nothing.
            var response = await _diagnostics.GetSupportBundleAsync(cts.Token);
            var dialog = new SaveFileDialog
            {
                Title = "Export diagnostics",
                FileName = response.Bundle.FileName,
                Filter = "Diagnostics bundle (*.json)|*.json|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllText(dialog.FileName, response.Bundle.Content);
                SupportMessage = "Diagnostics saved to " + dialog.FileName + ". The bundle is redacted — review before sharing.";
            }
        }
        catch (Exception exception)
        {
            SupportMessage = "Export failed: " + exception.Message;
        }
    }
    /// <summary>
    /// Ids of the last quarantine list read, compared case-insensitively, to find newly quarantined
    /// items.
    /// </summary>
    private readonly HashSet<string> _knownQuarantineIds = new(StringComparer.OrdinalIgnoreCase);
    private bool _quarantineSeeded;

    /// <summary>
    /// Raised with a title and a body for the host to show; nothing is shown when no handler is
    /// attached.
    /// </summary>
    public event Action<string, string>? NotificationRequested;

    private string _activationState = "Unknown";
    public string ActivationState
    {
        get => _activationState;
        private set => SetProperty(ref _activationState, value);
    }

    private string _editionText = "Edition: not read yet";
    public string EditionText
    {
        get => _editionText;
        private set => SetProperty(ref _editionText, value);
    }

    private string _expiresText = string.Empty;
    public string ExpiresText
    {
        get => _expiresText;
        private set => SetProperty(ref _expiresText, value);
    }

    private string _trialChipText = string.Empty;
    public string TrialChipText
    {
        get => _trialChipText;
        private set => SetProperty(ref _trialChipText, value);
    }

    private bool _isTrialNoticeVisible;
    public bool IsTrialNoticeVisible
    {
        get => _isTrialNoticeVisible;
        private set => SetProperty(ref _isTrialNoticeVisible, value);
    }

    private bool _isLicenceSectionExpanded;
    /// <summary>Licence section expansion — held by Settings.</summary>
    public bool IsLicenceSectionExpanded
    {
        get => _isLicenceSectionExpanded;
        set => SetProperty(ref _isLicenceSectionExpanded, value);
    }

    private bool _isTrialEndingSoon;
    /// <summary>True while a Trial has 7 or fewer days remaining (yellow expiry label).</summary>
    public bool IsTrialEndingSoon
    {
        get => _isTrialEndingSoon;
        private set => SetProperty(ref _isTrialEndingSoon, value);
    }

    private string _homeLicenceBannerText = string.Empty;
    /// <summary>Home licence banner text.</summary>
    public string HomeLicenceBannerText
    {
        get => _homeLicenceBannerText;
        private set => SetProperty(ref _homeLicenceBannerText, value);
    }

    private bool _homeLicenceBannerIsWarning;
    public bool HomeLicenceBannerIsWarning
    {
        get => _homeLicenceBannerIsWarning;
        private set => SetProperty(ref _homeLicenceBannerIsWarning, value);
    }

    /// <summary>
    /// Raised with a page name; the host decides how to navigate.
    /// </summary>
    public event Action<string>? NavigateToPageRequested;

    public RelayCommand ContinueTrialNoticeCommand { get; }
    public RelayCommand OpenLicenceCommand { get; }

    /// <summary>
    /// The service's status is applied even when it refuses, so the notice flag matches the
    /// service's view.
    /// </summary>
    private async Task ContinueTrialNoticeAsync()
    {
        try
        {
            ActivationError = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await _license.AcknowledgeTrialNoticeAsync(cts.Token);
            if (!response.Ok)
            {
                ActivationError = response.Error ?? "The notice could not be recorded.";
            }
            ApplyActivationStatus(response.Status);
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    private string _activationSummary = string.Empty;
    public string ActivationSummary
    {
        get => _activationSummary;
        private set => SetProperty(ref _activationSummary, value);
    }

    private string _activationInstallId = string.Empty;
    public string ActivationInstallId
    {
        get => _activationInstallId;
        private set => SetProperty(ref _activationInstallId, value);
    }

    private string _activationError = string.Empty;
    public string ActivationError
    {
        get => _activationError;
        private set => SetProperty(ref _activationError, value);
    }

    private string _licenseKeyInput = string.Empty;
    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set
        {
            if (SetProperty(ref _licenseKeyInput, value))
            {
                RaiseCommandStates();
            }
        }
    }

    private string _certificateInput = string.Empty;
    public string CertificateInput
    {
        get => _certificateInput;
        set
        {
            if (SetProperty(ref _certificateInput, value))
            {
                RaiseCommandStates();
            }
        }
    }

    /// <summary>The generated offline request file content (shown so the user can copy/paste or save it).</summary>
    private string _offlineRequestOutput = string.Empty;
    public string OfflineRequestOutput
    {
        get => _offlineRequestOutput;
        private set
        {
            if (SetProperty(ref _offlineRequestOutput, value))
            {
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Recomputed from ActivationState; ApplyActivationStatus raises its change.
    /// </summary>
    public string LicenseStatusText =>
        "Licence status: " + ActivationState;

    public RelayCommand RefreshActivationCommand { get; }
    public RelayCommand ActivateOnlineCommand { get; }
    public RelayCommand GenerateOfflineRequestCommand { get; }
    public RelayCommand SaveOfflineRequestCommand { get; }
    public RelayCommand ImportCertificateCommand { get; }
    public RelayCommand ImportActivationFileCommand { get; }
    public RelayCommand RemoveLicenceCommand { get; }

    /// <summary>Whether there is an active licence to remove at all — the consent
    /// prompt itself narrates what removal actually does.</summary>
    public bool IsLicenceRemovable => ActivationState == "Active";

    /// <summary>
    /// Every licence call ends here, so each one refreshes all licence text from the same status.
    /// For example, a trial with 5 days left gives "Trial · 5 day(s) remaining" and the ending-soon
    /// flag; at 8 days the flag is off.
    /// </summary>
    private void ApplyActivationStatus(ActivationStatusDto s)
    {
        ActivationState = s.State;
        ActivationSummary = s.Summary;
        ActivationInstallId = s.InstallationId;
        EditionText = s.Status == LicenseStatus.Trial
            ? "Edition: " + SimpleProduct.Current.ShortName + " Trial"
            : "Edition: " + SimpleEditionPresenter.Present(s.Edition);
        // Shown as a local year-month-day date, or hidden when there is no expiry.
        ExpiresText = s.ExpiresAt.HasValue ? $"Expires: {s.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}" : string.Empty;
        // A finished trial that is no longer in trial status shows "Trial ended"; other statuses
        // show no chip.
        TrialChipText = s.Status == LicenseStatus.Trial
            ? $"Trial · {s.TrialDaysRemaining} day(s) remaining"
            : s.TrialEnded ? "Trial ended" : string.Empty;
        // Yellow emphasis window: 7 days or less (read-only presentation).
        IsTrialEndingSoon = s.Status == LicenseStatus.Trial && s.TrialDaysRemaining <= 7;
        IsTrialNoticeVisible = s.TrialNoticePending;
        // The banner wording and warning colour are chosen elsewhere from status, trial data and
        // observation state.
        var banner = HomeLicencePresentation.BannerFor(
            s.Status, s.TrialEnded, s.TrialDaysRemaining, s.ObservationState);
        HomeLicenceBannerText = banner.Text;
        HomeLicenceBannerIsWarning = banner.IsWarning;
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(IsLicenceRemovable));
    }

    private async Task RefreshActivationAsync()
    {
        try
        {
            ActivationError = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await _license.GetActivationStatusAsync(cts.Token);
            ApplyActivationStatus(response.Status);
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    private async Task ActivateOnlineAsync()
    {
        try
        {
            ActivationError = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The key is trimmed before sending; null is passed for the second argument.
            var response = await _license.ActivateOnlineAsync((LicenseKeyInput ?? string.Empty).Trim(), null, cts.Token);
            if (!response.Ok)
            {
                ActivationError = response.Error ?? "Activation failed.";
            }
            ApplyActivationStatus(response.Status);
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    private async Task GenerateOfflineRequestAsync()
    {
        try
        {
            ActivationError = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _license.GenerateOfflineActivationRequestAsync(cts.Token);
            if (!response.Ok)
            {
                ActivationError = response.Error ?? "Could not generate the request.";
                return;
            }
            // Shown only on success; a refusal keeps the previous output.
            OfflineRequestOutput = response.RequestFileContent;
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    private void SaveOfflineRequest()
    {
        try
        {
            // Repeats the command's condition for calls that skip CanExecute.
            if (string.IsNullOrWhiteSpace(OfflineRequestOutput))
            {
                ActivationError = "Generate a request first.";
                return;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save activation request",
                FileName = "activation-request.vgreq",
                Filter = "LanteLin request (*.vgreq)|*.vgreq|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllText(dialog.FileName, OfflineRequestOutput);
                ActivationError = string.Empty;
                // A local note that replaces the service summary until the next
                // ApplyActivationStatus.
                ActivationSummary = "Request saved to " + dialog.FileName
                    + ". Send it to LanteLin licensing, then paste the returned certificate (.vglic) below.";
            }
        }
        catch (Exception exception)
        {
            ActivationError = "Could not save the request: " + exception.Message;
        }
    }

    private async Task ImportCertificateAsync()
    {
        try
        {
            ActivationError = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _license.ImportActivationCertificateAsync((CertificateInput ?? string.Empty).Trim(), cts.Token);
            if (!response.Ok)
            {
                ActivationError = response.Error ?? "The certificate was rejected.";
            }
            else
            {
                // Cleared only on acceptance, so a rejected certificate stays in the box for
                // correction.
                CertificateInput = string.Empty;
            }
            ApplyActivationStatus(response.Status);
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    private async Task ImportActivationFileAsync()
    {
        // Mirrors the offline .vgreq round trip: pick a signed certificate/activation file (.vglic), read it, and reuse
        // the exact same ImportActivationCertificateAsync path as paste.
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import activation file",
                Filter = "LanteLin activation (*.vglic)|*.vglic|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            string content;
            try
            {
                // A read failure gets its own message and returns before anything is sent.
                content = File.ReadAllText(dialog.FileName);
            }
            catch (Exception exception)
            {
                ActivationError = "Could not read the activation file: " + exception.Message;
                return;
            }
            // Loading the file into the paste box sends it through the same import as pasted text,
            // and on rejection the user can see what was sent.
            CertificateInput = content;
            await ImportCertificateAsync();
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    private async Task RemoveLicenceConfirmedAsync()
    {
        // One native prompt owns the whole consent story before anything else happens.
        var answer = System.Windows.MessageBox.Show(
            System.Windows.Application.Current?.MainWindow,
            "Remove this licence from this computer?\n\n"
            + "LanteLin will return to the remaining trial or unlicensed state on this computer. "
            + "Your purchase and any other activated devices are unaffected — this does not free a device seat.",
            "Remove licence",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        // The prompt defaults to No, so only an explicit Yes continues.
        if (answer == System.Windows.MessageBoxResult.Yes)
        {
            await RemoveLicenceAsync();
        }
    }

    /// <summary>
    /// Deactivates without the consent prompt; the status is applied even when the service refuses.
    /// </summary>
    internal async Task RemoveLicenceAsync()
    {
        try
        {
            ActivationError = string.Empty;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _license.DeactivateAsync(cts.Token);
            if (!response.Ok)
            {
                ActivationError = response.Error ?? "The licence could not be removed.";
            }
            ApplyActivationStatus(response.Status);
        }
        catch (Exception exception)
        {
            ActivationError = exception.Message;
        }
    }

    /// <summary>
    /// Panels load one after another, in order, only when the first connect succeeds. The timer and
    /// the protection observation start in every case, so a window opened while disconnected keeps
    /// retrying.
    /// </summary>
    public async Task InitializeAsync()
    {
        await TryConnectAsync();
        if (IsConnected)
        {
            await RefreshActivationAsync();
            await RefreshQuarantineAsync();
            await RefreshLastScanAsync();
            await LoadSettingsAsync();
            await LoadNotificationRulesAsync();
            await LoadServiceStatusAsync();
            await PasswordProtection.RefreshAsync();
            await RefreshUpdateStatusAsync();
        }

        _timer.Start();
        await Protection.ObserveAsync();
        // Read from the client after all the loading, so the first poll does not repeat the reload
        // block.
        _wasConnected = _client.IsConnected;
        _initialized = true;
    }

    /// <summary>
    /// Two seconds per attempt; an exception counts as not connected.
    /// </summary>
    private async Task TryConnectAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            SetConnected(await _client.TryConnectAsync(cts.Token));
        }
        catch
        {
            SetConnected(false);
        }
    }

    private async Task PollAsync()
    {
        // A tick arriving while a poll is still awaiting returns here.
        if (_polling)
        {
            return;
        }

        _polling = true;
        try
        {
            // Disconnected ticks try to reconnect; if that fails, the tick ends and the next one
            // tries again 250 ms later.
            if (!_client.IsConnected)
            {
                await TryConnectAsync();
                if (!_client.IsConnected)
                {
                    _wasConnected = false;
                    return;
                }
            }

            // Only a reconnect after initialisation reloads the panels, because InitializeAsync
            // has already done the first load.
            if (_initialized && !_wasConnected && _client.IsConnected)
            {
                _wasConnected = true;
                await RefreshActivationAsync();
                await LoadSettingsAsync();
                await LoadNotificationRulesAsync();
                await LoadServiceStatusAsync();
                PasswordProtection.RefreshAsync(); // unawaited
                Protection.ObserveAsync();
            }

            // Stored for the next tick's reconnect check.
            _wasConnected = _client.IsConnected;

            // Heartbeat: keeps the service's observation of this window fresh while
            // it stays open.
            if (_initialized && _client.IsConnected)
            {
                // Heartbeats count only connected ticks: 40 × 250 ms, with the count kept across
                // disconnects.
                _heartbeatTicks++;
                if (_heartbeatTicks >= HeartbeatTickInterval)
                {
                    _heartbeatTicks = 0;
                    Protection.HeartbeatObserveAsync();
                }
            }

            if (_initialized && _client.IsConnected)
            {
                _activityTicks++;
                if (_activityTicks >= ActivityTickInterval)
                {
                    _activityTicks = 0;
                    // A negative idle time means no reading, so nothing is reported.
                    var idle = UserIdle.MillisecondsSinceLastInput();
                    if (idle >= 0)
                    {
                        _ = SafeReportActivityAsync(idle);
                    }
                }
            }

            // Two seconds per status read. Before any scan _jobId is Guid.Empty.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var response = await _client.GetScanStatusAsync(new GetScanStatusRequest(_jobId), cts.Token);
            ApplyStatus(response.Status);
        }
        catch (ServiceUnavailableException)
        {
            // A lost service also clears IsRunning, so the start commands are not left disabled
            // for a scan that can no longer be seen.
            SetConnected(false);
            IsRunning = false;
            _wasConnected = false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation unwinding takes priority over poll-failure handling.
        }
        catch (Exception exception)
        {
            StatusMessage = "Error: " + exception.Message;
        }
        finally
        {
            // Always released, so one failed poll cannot stop every later tick.
            _polling = false;
        }
    }

    /// <summary>
    /// Re-queries every command whose predicate reads shared state; a predicate that depends on new
    /// state needs its command added here.
    /// </summary>
    private void RaiseCommandStates()
    {
        StartQuickScanCommand.RaiseCanExecuteChanged();
        StartFullScanCommand.RaiseCanExecuteChanged();
        StartUsbScanCommand.RaiseCanExecuteChanged();
        StartSelectedScanCommand.RaiseCanExecuteChanged();
        UpdateDefinitionsCommand.RaiseCanExecuteChanged();
        CancelScanCommand.RaiseCanExecuteChanged();
        SaveSettingsCommand.RaiseCanExecuteChanged();
        SaveNotificationRulesCommand.RaiseCanExecuteChanged();
        ExportDiagnosticsCommand.RaiseCanExecuteChanged();
        RefreshQuarantineCommand.RaiseCanExecuteChanged();
        RestoreAndStopFlaggingCommand.RaiseCanExecuteChanged();
        RefreshActivationCommand.RaiseCanExecuteChanged();
        ContinueTrialNoticeCommand.RaiseCanExecuteChanged();
        ActivateOnlineCommand.RaiseCanExecuteChanged();
        GenerateOfflineRequestCommand.RaiseCanExecuteChanged();
        SaveOfflineRequestCommand.RaiseCanExecuteChanged();
        ImportCertificateCommand.RaiseCanExecuteChanged();
        ImportActivationFileCommand.RaiseCanExecuteChanged();
        CheckUpdatesCommand.RaiseCanExecuteChanged();
        InstallUpdateCommand.RaiseCanExecuteChanged();
        RemoveLicenceCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The timer is stopped first so no new poll starts against a client that is being disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _timer.Stop();
        await ((IAsyncDisposable)_client).DisposeAsync();
    }

    /// <summary>
    /// One picker entry: the scan kind, its label, an icon glyph string and a caption.
    /// </summary>
    public sealed record ScanTypeOption(ScanType Type, string Name, string Glyph, string Caption);

    /// <summary>
    /// One history row, already formatted for display. OutcomeKind is one of "Good", "Warn" or
    /// "Neutral".
    /// </summary>
    public sealed record RecentScanRow(string When, string Name, string Outcome, string OutcomeKind, string Detail);
}
