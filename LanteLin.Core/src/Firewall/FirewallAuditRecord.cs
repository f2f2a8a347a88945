using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Firewall;

/// <summary>
/// One entry in the firewall posture change history: the firewall's protective
/// state changed since the last check (v3.2.12 slice 31 — firewall audit
/// history foundation).
///
/// A firewall posture change is one of the app's most consequential events — a
/// profile turned off, or its default inbound policy flipped to "allow" — so
/// recording these changes gives a user a change log to look back on after
/// one.
///
/// CAPTURE, OBSERVE and LOG ONLY: a record summarises how the firewall's
/// posture shifted between two reads. Nothing here changes any firewall
/// setting. Recording is QueryAudit-only (a read): no elevation, no firewall
/// change, no rule create/modify/delete.</summary>
public sealed record FirewallAuditRecord(
    /// <summary>When the change was detected (UTC).</summary>
    DateTimeOffset TimestampUtc,

    /// <summary>What kind of posture change this is.</summary>
    FirewallAuditEventKind Kind,

    /// <summary>A one-line summary of the change, e.g.
    /// "Firewall disabled: Public profile" — plain, user-facing text.</summary>
    string Description,

    /// <summary>Whether the change leaves the firewall weaker (protection
    /// dropped — a profile disabled, or a default flipped to allow).</summary>
    bool IsConcern);

/// <summary>
/// One profile's firewall posture, reduced to the protective fields a history
/// entry compares — whether the profile is switched on and its default
/// inbound / outbound action.
///
/// IMPLEMENTATION: a stable, serialisable reduction of
/// <see cref="FirewallProfileState"/>, kept next to the other firewall
/// history-foundation types.</summary>
public sealed record FirewallPostureProfile(
    FirewallProfile Profile,
    bool Enabled,
    FirewallAction DefaultInbound,
    FirewallAction DefaultOutbound);

/// <summary>
/// A recorded snapshot of the firewall's protective posture: the provider and
/// service status, the overall health, and each profile's protective state —
/// the value a later read is diffed against to spot a firewall-change event.
///
/// Deliberately limited to the protective posture: firewall RULES
/// (<c>FirewallRule</c>) are out of scope for now — they can be very large, so
/// tracking their changes waits on a performance budget (a deferred slice).
///
/// IMPLEMENTATION: a stable, serialisable reduction of a
/// <see cref="FirewallStatus"/>.</summary>
public sealed record FirewallPostureSnapshot(
    FirewallProviderStatus ProviderStatus,
    FirewallServiceState ServiceState,
    FirewallHealthStatus Health,
    IReadOnlyList<FirewallPostureProfile> Profiles)
{
    /// <summary>Reduces a detected firewall posture to a recordable snapshot.</summary>
    public static FirewallPostureSnapshot From(FirewallStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // ToArray copies the profile list at this moment, so the snapshot does not follow later
        // changes to status.Profiles.
        return new FirewallPostureSnapshot(
            status.ProviderStatus,
            status.ServiceState,
            status.Health.Status,
            status.Profiles
                .Select(p => new FirewallPostureProfile(p.Profile, p.Enabled, p.DefaultInbound, p.DefaultOutbound))
                .ToArray());
    }
}

/// <summary>
/// Spots firewall posture changes by comparing two snapshots: the previous
/// recorded posture against a fresh read (v3.2.12 slice 31).
///
/// Pure, stateless logic (no I/O) — <see cref="FirewallAuditStore"/> persists
/// the history, <see cref="FirewallPostureStore"/> the snapshot, and
/// <see cref="FirewallAuditRecorder"/> wires them together. The CAPTURE,
/// OBSERVE and LOG ONLY guarantee still holds: this only compares two reads,
/// and performs no firewall change.
///
/// IMPLEMENTATION: a static helper — no state, no I/O; the same inputs always
/// produce the same history entries.</summary>
public static class FirewallAuditDiffer
{
    /// <summary>
    /// Compares the previous recorded posture with the current one.
    ///
    /// The FIRST read has no previous posture, so it yields one <see cref="FirewallAuditEventKind.Initial"/>
    /// entry stating the opening posture — every later read can then be read
    /// as change from that starting point.
    /// </summary>
    public static IReadOnlyList<FirewallAuditRecord> Diff(
        FirewallPostureSnapshot? previous, FirewallPostureSnapshot current, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(current);

        if (previous is null)
        {
            var initial = $"Initial firewall posture recorded: data source {current.ProviderStatus}, " +
                          $"service {current.ServiceState}, health {current.Health}, {current.Profiles.Count} profile(s).";
            // The first read never counts as a concern. It only records the starting point that
            // later entries are measured against.
            return [new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.Initial, initial, IsConcern: false)];
        }

        var records = new List<FirewallAuditRecord>();

        // Entries come out in a fixed order: data source, service, health, then per profile in
        // current.Profiles order (enabled, inbound, outbound). All entries share one nowUtc.
        if (previous.ProviderStatus != current.ProviderStatus)
        {
            records.Add(new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.ProviderStatusChanged,
                $"Firewall data source: {previous.ProviderStatus} → {current.ProviderStatus}",
                current.ProviderStatus != FirewallProviderStatus.Available));
        }

        if (previous.ServiceState != current.ServiceState)
        {
            records.Add(new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.ServiceStateChanged,
                $"Windows Firewall service: {previous.ServiceState} → {current.ServiceState}",
                current.ServiceState != FirewallServiceState.Running));
        }

        if (previous.Health != current.Health)
        {
            records.Add(new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.HealthChanged,
                $"Firewall health: {previous.Health} → {current.Health}",
                current.Health != FirewallHealthStatus.Healthy));
        }

        // Profiles are keyed by their FirewallProfile value; ToDictionary throws on a duplicate
        // key, and the outer catch in Record then drops the whole read, leaving the baseline
        // unchanged.
        var previousProfiles = previous.Profiles.ToDictionary(p => p.Profile);
        foreach (var profile in current.Profiles)
        {
            // A profile that appears only in the current read, or only in the previous one, yields
            // no entry, so an added or removed profile goes unlogged.
            if (!previousProfiles.TryGetValue(profile.Profile, out var was)) continue;

            if (was.Enabled != profile.Enabled)
            {
                records.Add(new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.ProfileEnabledChanged,
                    $"{profile.Profile} profile: {EnabledWord(was.Enabled)} → {EnabledWord(profile.Enabled)}",
                    IsConcern: !profile.Enabled)); // switched off — protection dropped
            }

            if (was.DefaultInbound != profile.DefaultInbound)
            {
                records.Add(new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.DefaultInboundChanged,
                    $"{profile.Profile} profile default inbound: {was.DefaultInbound} → {profile.DefaultInbound}",
                    IsConcern: profile.DefaultInbound is FirewallAction.Allow or FirewallAction.Unknown));
            }

            if (was.DefaultOutbound != profile.DefaultOutbound)
            {
                records.Add(new FirewallAuditRecord(nowUtc, FirewallAuditEventKind.DefaultOutboundChanged,
                    $"{profile.Profile} profile default outbound: {was.DefaultOutbound} → {profile.DefaultOutbound}",
                    IsConcern: false)); // outbound default is typically allow either way
            }
        }

        return records;
    }

    private static string EnabledWord(bool enabled) => enabled ? "enabled" : "disabled";
}

/// <summary>
/// The on-disk firewall posture change history (v3.2.12 slice 31): an
/// append-only JSON Lines file, one FirewallAuditRecord object per line.
/// Append-only matches the other Core audit histories — change history is
/// evidence, and this store only ever adds.
///
/// Best-effort, like the other Core audit stores: an unreadable history must
/// never break the firewall page. Relative paths are resolved against the
/// current working directory — FirewallService passes an absolute path under
/// the install folder, so the packaged EXE never depends on cwd.
///
/// IMPLEMENTATION: serialised per call (no cross-call buffering — nothing to
/// flush on shutdown); UTF-8, no BOM.</summary>
public sealed class FirewallAuditStore : IFirewallAudit
{
    /// <summary>
    /// Enums are written as names, not numbers, so entries stay readable on disk and still parse if
    /// enum members are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    /// <summary>filePath: where the JSON Lines history lives (absolute, or
    /// relative to the current working directory).</summary>
    public FirewallAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Audit file path is required.", nameof(filePath));

        // The path is made absolute once, here, so a later change to the working directory does
        // not move the file.
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>Appends one entry. Best-effort: a write failure is swallowed
    /// so the posture-change history never disturbs detection.</summary>
    public void Append(FirewallAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var line = JsonSerializer.Serialize(record, Json);
            // Only the file write is under the lock. Serialising and creating the directory run
            // outside it, and the lock orders writers within this instance only.
            lock (_gate)
            {
                // Each record is appended as one line of JSON. The Description text goes through
                // the serializer, so a newline inside it is escaped and cannot split the entry
                // across lines.
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Best-effort audit write.
        }
    }

    /// <summary>Reads up to max entries, most recent first. Audit reads are
    /// best-effort: a failure or an unreadable file yields an empty read, and
    /// malformed lines are skipped.</summary>
    public IReadOnlyList<FirewallAuditRecord> Read(int max)
    {
        // A max of zero or less returns an empty list without touching the file.
        if (max <= 0) return Array.Empty<FirewallAuditRecord>();

        try
        {
            if (!File.Exists(_filePath)) return Array.Empty<FirewallAuditRecord>();

            string[] lines;
            lock (_gate)
            {
                // The whole file is read on every call, so read cost grows with the size of the
                // history no matter how small max is.
                lines = File.ReadAllLines(_filePath);
            }

            var ordered = new List<FirewallAuditRecord>();
            foreach (var raw in lines)
            {
                // Blank lines are skipped before parsing, and lines that fail to parse are dropped
                // one by one. A single bad line therefore does not empty the whole read.
                if (string.IsNullOrWhiteSpace(raw)) continue;

                try
                {
                    var record = JsonSerializer.Deserialize<FirewallAuditRecord>(raw, Json);
                    if (record is not null) ordered.Add(record);
                }
                catch
                {
                    // Skip a malformed line.
                }
            }

            // The file holds entries oldest first, so reversing puts the newest first before the
            // list is cut to max. For example, with 5 entries and max 2 the result is entry 5,
            // then entry 4.
            ordered.Reverse();
            return ordered.Count > max ? ordered.GetRange(0, max) : ordered;
        }
        catch
        {
            return Array.Empty<FirewallAuditRecord>();
        }
    }
}

/// <summary>
/// The on-disk firewall posture BASELINE (v3.2.12 slice 31): the last
/// recorded posture, stored as a single JSON document that a later read is
/// compared with to spot a change. Unlike the history, the snapshot is
/// replaced on every change — it is a baseline, not a log.
///
/// Best-effort, like the history: an unreadable or unwritable snapshot must
/// never break the firewall page. Relative paths are resolved against the
/// current working directory — FirewallService passes an absolute path under
/// the install folder.
///
/// IMPLEMENTATION: serialised per call; UTF-8 (no BOM).</summary>
public sealed class FirewallPostureStore : IFirewallPostureStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    /// <summary>filePath: where the JSON snapshot lives (absolute, or relative
    /// to the current working directory).</summary>
    public FirewallPostureStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Posture snapshot path is required.", nameof(filePath));

        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>The baseline posture, or null when none has been recorded yet
    /// (or the file is unreadable/corrupt).</summary>
    public FirewallPostureSnapshot? Read()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;

            string text;
            lock (_gate)
            {
                text = File.ReadAllText(_filePath);
            }

            // A file holding only whitespace reads as no baseline, the same as a missing file. The
            // result is an Initial entry, not a diff.
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<FirewallPostureSnapshot>(text, Json);
        }
        catch
        {
            // An unreadable baseline reads as "no baseline".
            return null;
        }
    }

    /// <summary>Replaces the baseline. Best-effort: a write failure is
    /// swallowed — the next read simply re-baselines.</summary>
    public void Save(FirewallPostureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var text = JsonSerializer.Serialize(snapshot, Json);
            lock (_gate)
            {
                // The whole file is overwritten, so it holds only the latest snapshot. It is not a
                // log.
                File.WriteAllText(_filePath, text);
            }
        }
        catch
        {
            // Best-effort baseline write.
        }
    }
}

/// <summary>
/// Records firewall posture changes into the <see cref="FirewallAuditStore"/>
/// history: reads the stored baseline (<see cref="FirewallPostureStore"/>),
/// diffs it against the fresh read with <see cref="FirewallAuditDiffer"/>,
/// appends any changes to the history and saves the new baseline
/// (v3.2.12 slice 31).
///
/// Everything is best-effort: recording must never disturb detection, and
/// read failures surface as empty history rather than exceptions (see also
/// the stores' own best-effort contracts).
///
/// IMPLEMENTATION: stores are injected for tests; the clock is injectable.</summary>
public sealed class FirewallAuditRecorder : IFirewallAuditRecorder
{
    private readonly IFirewallPostureStore _postureStore;
    private readonly IFirewallAudit _audit;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;

    public FirewallAuditRecorder(
        IFirewallPostureStore postureStore,
        IFirewallAudit audit,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _postureStore = postureStore ?? throw new ArgumentNullException(nameof(postureStore));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _log = log ?? NullServiceLog.Instance;
        // Without an injected clock, timestamps come from DateTimeOffset.UtcNow.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>If the posture changed since the stored baseline, appends the
    /// change entries and replaces the baseline; a no-op when nothing
    /// changed. Best-effort.</summary>
    public void Record(FirewallStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        try
        {
            // The snapshot is taken before anything is read or written, so a failure in From
            // leaves both stores untouched.
            var current = FirewallPostureSnapshot.From(status);
            var previous = _postureStore.Read();

            // With no stored baseline, whether none was saved yet or the file was unreadable or
            // corrupt, Diff returns exactly one Initial entry. That entry is non-empty, so the
            // current posture is always saved as the new baseline.
            var records = FirewallAuditDiffer.Diff(previous, current, _nowUtc());
            // Returning before Save keeps the stored baseline as is. Because of that, repeated
            // identical reads append nothing, and the history grows only when something differs.
            if (records.Count == 0) return; // nothing changed — keep the existing baseline

            foreach (var record in records)
            {
                _audit.Append(record);
            }

            // The baseline is saved only after every entry has been appended. If Save fails
            // quietly, the next read diffs against the old baseline again and logs the same
            // changes a second time.
            _postureStore.Save(current);

            _log.Info($"[Firewall] Recorded {records.Count} posture change(s).");
        }
        catch
        {
            // Best-effort: a recording failure must never disturb detection.
        }
    }

    /// <summary>Delegates to the history store; best-effort per its contract.</summary>
    public IReadOnlyList<FirewallAuditRecord> Read(int max) => _audit.Read(max);
}
