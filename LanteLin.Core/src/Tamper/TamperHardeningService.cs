using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Tamper;

/// <summary>
/// One per target, in target-list order.
/// </summary>
public sealed record TamperTargetResult(string Target, TamperHardeningOutcome Outcome);

public sealed record TamperHardeningResult(
    TamperHardeningAction Action,
    IReadOnlyList<TamperTargetResult> Targets)
{
    /// <summary>
    /// The worst outcome across every target, rather than an assertion of success. Reporting
    /// "applied" because one target succeeded, while another silently failed, is how a stalled
    /// lock-down gets trusted. An empty target list reads as <see cref="TamperHardeningOutcome.NotFound"/>.
    /// </summary>
    public TamperHardeningOutcome Overall
    {
        get
        {
            // Precedence is NeedsElevation, then Failed, then all NotFound, then success; a mix of
            // NotFound and success reads as success.
            if (Targets.Count == 0) return TamperHardeningOutcome.NotFound;
            if (Targets.Any(t => t.Outcome == TamperHardeningOutcome.NeedsElevation)) return TamperHardeningOutcome.NeedsElevation;
            if (Targets.Any(t => t.Outcome == TamperHardeningOutcome.Failed)) return TamperHardeningOutcome.Failed;
            // Not-found is "nothing to do here", not a failure: a target that truly is not present
            // must not mask a neighbouring target that genuinely failed — hence the ordering above.
            if (Targets.All(t => t.Outcome == TamperHardeningOutcome.NotFound)) return TamperHardeningOutcome.NotFound;
            return Action == TamperHardeningAction.Apply
                ? TamperHardeningOutcome.Applied
                : TamperHardeningOutcome.Relaxed;
        }
    }
}

/// <summary>
/// Hardened is false both when the target is not hardened and when the check threw, so false alone
/// does not prove the ACL is open.
/// </summary>
public sealed record TamperTargetState(string Target, bool Hardened);

public sealed record TamperHardeningStatus(IReadOnlyList<TamperTargetState> Targets);

public sealed record TamperHardeningAuditRecord(
    DateTimeOffset TimestampUtc,
    TamperHardeningAction Action,
    string Target,
    TamperHardeningOutcome Outcome);

/// <summary>
/// JSON-lines persistence, one <see cref="TamperHardeningAuditRecord"/> per line. Best-effort both
/// ways — a write that fails is swallowed rather than failing the hardening call, and a line that
/// cannot be parsed is skipped on read.
/// </summary>
public sealed class TamperHardeningAuditStore : ITamperHardeningAudit
{
    /// <summary>
    /// Enums are written as names, so the log stays readable and survives a renumbering of enum
    /// values.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    public TamperHardeningAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Audit file path is required.", nameof(filePath));
        }

        // Resolved once at construction, so a later change of working directory does not move the
        // log.
        _filePath = System.IO.Path.GetFullPath(filePath);
    }

    public void Append(TamperHardeningAuditRecord record)
    {
        System.ArgumentNullException.ThrowIfNull(record);

        try
        {
            string? directory = System.IO.Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // Serialization happens outside the lock; only the file write is serialized. The gate
            // covers this instance only, not other processes or other store instances on the same
            // file.
            string line = System.Text.Json.JsonSerializer.Serialize(record, Json);
            lock (_gate)
            {
                System.IO.File.AppendAllText(_filePath, line + System.Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns newest first, at most max records, e.g. 10 stored lines and max 3 give the last
    /// three appended, latest first. Zero or negative max returns empty without touching the file.
    /// </summary>
    public IReadOnlyList<TamperHardeningAuditRecord> Read(int max)
    {
        if (max <= 0)
        {
            return Array.Empty<TamperHardeningAuditRecord>();
        }

        try
        {
            if (!System.IO.File.Exists(_filePath))
            {
                return Array.Empty<TamperHardeningAuditRecord>();
            }

            string[] lines;
            lock (_gate)
            {
                // The whole file is read into memory on every call, so cost grows with the log's
                // length, not with max.
                lines = System.IO.File.ReadAllLines(_filePath);
            }

            var parsed = new List<TamperHardeningAuditRecord>();
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var record = System.Text.Json.JsonSerializer.Deserialize<TamperHardeningAuditRecord>(line, Json);
                    if (record is not null)
                    {
                        parsed.Add(record);
                    }
                }
                catch
                {
                }
            }

            parsed.Reverse();
            // Any I/O failure above yields an empty list rather than a partial one.
            return parsed.Count > max ? parsed.GetRange(0, max) : parsed;
        }
        catch
        {
            return Array.Empty<TamperHardeningAuditRecord>();
        }
    }
}

/// <summary>
/// Applies/relaxes the hardener across a fixed target list, audits every per-target outcome,
/// and reports per-target status.
/// A <see cref="IAclHardener"/> call that throws is recorded as a Failed outcome for that target
/// rather than propagating, so one broken path never silences the rest of the lock-down.
/// </summary>
public sealed class TamperHardeningService : ITamperHardeningService
{
    private readonly IAclHardener _hardener;
    private readonly IReadOnlyList<string> _targets;
    private readonly ITamperHardeningAudit _audit;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;

    public TamperHardeningService(
        IAclHardener hardener,
        IReadOnlyList<string> targets,
        ITamperHardeningAudit audit,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _hardener = hardener ?? throw new ArgumentNullException(nameof(hardener));
        // The list is held as given, not copied, so later changes by the caller's own list alter
        // what each run processes.
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Runs synchronously on the calling thread; the Task is already complete when returned.
    /// Cancellation before the first target throws rather than returning a faulted task.
    /// </summary>
    public Task<TamperHardeningResult> ApplyAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Run(TamperHardeningAction.Apply, cancellationToken));

    public Task<TamperHardeningResult> RelaxAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Run(TamperHardeningAction.Relax, cancellationToken));

    public TamperHardeningStatus GetStatus()
    {
        var states = _targets.Select(t =>
        {
            bool hardened;
            try
            {
                hardened = _hardener.IsHardened(t);
            }
            catch
            {
                hardened = false;
            }

            return new TamperTargetState(t, hardened);
        }).ToArray();

        return new TamperHardeningStatus(states);
    }

    public IReadOnlyList<TamperHardeningAuditRecord> ReadAudit(int max) => _audit.Read(max);

    private TamperHardeningResult Run(TamperHardeningAction action, CancellationToken cancellationToken)
    {
        var results = new List<TamperTargetResult>(_targets.Count);
        // Each target is audited straight after it is processed, so a run cancelled midway still
        // leaves audit lines for the targets already handled.
        foreach (string target in _targets)
        {
            // Honored between targets rather than passed into the hardener; a half-processed
            // target set is brought back in line by the next run.
            cancellationToken.ThrowIfCancellationRequested();

            TamperHardeningOutcome outcome;
            try
            {
                outcome = action == TamperHardeningAction.Apply
                    ? _hardener.Harden(target)
                    : _hardener.Relax(target);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack, and the audit record carries just
                // Failed.
                _log.Warn($"[TamperHardening] {action} on '{target}' failed: {ex.Message}");
                outcome = TamperHardeningOutcome.Failed;
            }

            results.Add(new TamperTargetResult(target, outcome));
            _audit.Append(new TamperHardeningAuditRecord(_nowUtc(), action, target, outcome));
        }

        var result = new TamperHardeningResult(action, results);
        // Not reached on cancellation, so a cancelled run writes no summary line.
        _log.Info($"[TamperHardening] {action} complete: overall {result.Overall} across {results.Count} target(s).");
        return result;
    }
}
