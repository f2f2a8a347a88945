using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>
/// Real <see cref="ISettingsCommandHandler"/> backed by the Service-owned
/// <see cref="SettingsStore"/>. Service owns persistence; the UI never writes settings.
/// </summary>
public sealed class SettingsCommandHandler : ISettingsCommandHandler
{
    /// <summary>
    /// All reads and writes go through this store; the handler keeps no settings copy of its own
    /// beyond the startup snapshot.
    /// </summary>
    private readonly ISettingsStore _store;
    private readonly AppSettings _startupSettings;
    private readonly Func<AppSettings, CancellationToken, Task>? _onSaved;

    /// <param name="store">Settings persistence (Service-owned).</param>
    /// <param name="startupSettings">
    /// Snapshot of settings the service used at startup (env-resolved). Save responses
    /// report <c>RequiresRestart</c> when the user changed a field that only takes
    /// effect after restart, even if <paramref name="onSaved"/> could not hot-apply it.
    /// </param>
    /// <param name="onSaved">
    /// Fired after every successful persist so the live engine/realtime pipeline can
    /// apply settings without a service restart. Handler failures do not fail the save
    /// — disk is the source of truth.
    /// </param>
    public SettingsCommandHandler(
        ISettingsStore store,
        AppSettings startupSettings,
        Func<AppSettings, CancellationToken, Task>? onSaved = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The startup snapshot is validated once so restart comparisons run against the same
        // bounded shape that SaveAsync returns.
        _startupSettings = SettingsValidator.Validate(startupSettings ?? SettingsDefaults.Create());
        _onSaved = onSaved;
    }

    /// <summary>
    /// Runs only after the store has persisted, so the hook always sees the validated, saved
    /// document rather than the request.
    /// </summary>
    private async Task NotifySavedAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        if (_onSaved is null)
        {
            return;
        }

        // Cancellation and any other exception from the hook are swallowed as well; the save
        // result does not depend on it.
        try
        {
            await _onSaved(settings, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Operational hook failures (driver/callback state) must not turn a successful
            // disk persist into a reported save error.
        }
    }

    /// <inheritdoc />
    public async Task<GetSettingsResponse> GetAsync(GetSettingsRequest request, CancellationToken cancellationToken)
    {
        // UsedDefaults and Adjustments are passed through so the client can show that the file was
        // missing or values were clamped.
        var snapshot = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        return new GetSettingsResponse(
            SettingsDtoMapper.ToDto(snapshot.Settings),
            snapshot.UsedDefaults,
            snapshot.Adjustments);
    }

    /// <inheritdoc />
    public async Task<SaveSettingsResponse> SaveAsync(SaveSettingsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null settings body is reported as a failed save with defaults for display; nothing is
        // written.
        if (request.Settings is null)
        {
            return new SaveSettingsResponse(
                Success: false,
                Settings: SettingsDtoMapper.ToDto(SettingsDefaults.Create()),
                Adjustments: Array.Empty<string>(),
                RestartRequired: false,
                Error: "No settings supplied.");
        }

        try
        {
            // Load the on-disk document and overlay the client-valid subset onto it, so a
            // settings DTO that predates (and therefore omits) any newly added field cannot
            // reset that field to its default — the exact defect that wiped the kernel-
            // activation consent whenever any unrelated setting was saved.
            var current = (await _store.LoadAsync(cancellationToken).ConfigureAwait(false)).Settings;
            // The merge must use the freshly loaded document, not the startup snapshot, or fields
            // changed since startup would be reverted.
            var model = SettingsDtoMapper.ToModel(request.Settings, current);
            var snapshot = await _store.SaveAsync(model, cancellationToken).ConfigureAwait(false);
            // Notification comes before the restart check; its outcome never changes the restart
            // flag.
            await NotifySavedAsync(snapshot.Settings, cancellationToken).ConfigureAwait(false);
            // Comparison is against startup settings, so reverting a change back to its startup
            // value clears RequiresRestart again.
            var restart = RequiresRestart(_startupSettings, snapshot.Settings);
            return new SaveSettingsResponse(
                true,
                SettingsDtoMapper.ToDto(snapshot.Settings),
                snapshot.Adjustments,
                restart,
                null);
        }
        catch (Exception ex)
        {
            // On failure the client's own DTO is echoed back unchanged, and RequiresRestart is
            // false because nothing was persisted.
            return new SaveSettingsResponse(false, request.Settings, Array.Empty<string>(), false, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<ResetSettingsResponse> ResetAsync(ResetSettingsRequest request, CancellationToken cancellationToken)
    {
        // Reset writes a full default document, which also clears fields the wire shape does not
        // carry, such as cloud and kernel consent.
        var defaults = SettingsDefaults.Create();
        var snapshot = await _store.SaveAsync(defaults, cancellationToken).ConfigureAwait(false);
        await NotifySavedAsync(snapshot.Settings, cancellationToken).ConfigureAwait(false);
        var restart = RequiresRestart(_startupSettings, snapshot.Settings);
        return new ResetSettingsResponse(SettingsDtoMapper.ToDto(snapshot.Settings), restart);
    }

    /// <inheritdoc />
    public async Task<ExportSettingsResponse> ExportAsync(ExportSettingsRequest request, CancellationToken cancellationToken)
    {
        var snapshot = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        return new ExportSettingsResponse(SettingsSerialization.Serialize(snapshot.Settings), SettingsDtoMapper.ToDto(snapshot.Settings));
    }

    /// <inheritdoc />
    public async Task<ImportSettingsResponse> ImportAsync(ImportSettingsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A document that cannot be parsed returns null here and is rejected before any write.
        var parsed = SettingsSerialization.TryDeserialize(request.Json);
        if (parsed is null)
        {
            return new ImportSettingsResponse(
                Success: false,
                Settings: SettingsDtoMapper.ToDto(SettingsDefaults.Create()),
                Adjustments: Array.Empty<string>(),
                RestartRequired: false,
                Error: "The selected file is not a valid settings document.");
        }

        try
        {
            // An import replaces the whole document rather than merging over the current one, so
            // fields absent from the file take the values the parser supplies.
            var snapshot = await _store.SaveAsync(parsed, cancellationToken).ConfigureAwait(false);
            await NotifySavedAsync(snapshot.Settings, cancellationToken).ConfigureAwait(false);
            var restart = RequiresRestart(_startupSettings, snapshot.Settings);
            return new ImportSettingsResponse(
                true,
                SettingsDtoMapper.ToDto(snapshot.Settings),
                snapshot.Adjustments,
                restart,
                null);
        }
        catch (Exception ex)
        {
            // On a store failure the parsed import is returned for display even though it was not
            // saved.
            return new ImportSettingsResponse(false, SettingsDtoMapper.ToDto(parsed), Array.Empty<string>(), false, ex.Message);
        }
    }

    /// <summary>
    /// Scan / realtime / engine / WebProtection (RDAP) changes need a service restart to
    /// fully take effect (engine registry, realtime subscriptions are wired at startup).
    /// The running service otherwise keeps its startup-bound snapshots until the next restart.
    /// </summary>
    private static bool RequiresRestart(AppSettings startup, AppSettings saved)
        => startup.Engines != saved.Engines
            || startup.Scan != saved.Scan
            || startup.Realtime.RealtimeEnabled != saved.Realtime.RealtimeEnabled
            // SequenceEqual — not !=: two arrays are never reference-equal after a save
            // round-trip, so != is always true and would force a restart on every save.
            || !startup.Realtime.WatchedFolders.SequenceEqual(saved.Realtime.WatchedFolders)
            || !startup.Realtime.ExcludedFolders.SequenceEqual(saved.Realtime.ExcludedFolders)
            || startup.WebProtection != saved.WebProtection;
}
