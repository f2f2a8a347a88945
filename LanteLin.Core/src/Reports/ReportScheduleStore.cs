/*
 * Persists the periodic-report schedule as indented JSON in a single file. Get reads and
 * normalizes it, falling back to a disabled weekly Scan/Html schedule at hour 9 when the file is
 * missing, unreadable or holds JSON null. Set normalizes its input, writes it, and returns the
 * normalized value whether or not the write succeeded. Both do their file work under one
 * per-instance lock, so reads and writes through the same store never interleave.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>
/// File-backed persistence for the periodic-report schedule. Best-effort: an unreadable/missing
/// file degrades to a disabled default schedule and a failed write is swallowed, so a schedule
/// problem can never fail the service.
/// </summary>
public sealed class ReportScheduleStore
{
    private const int DefaultHour = 9;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _gate = new();

    public ReportScheduleStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("path required", nameof(filePath));
        }

        // Resolved once here, so a later change of the working directory does not move the file.
        _filePath = Path.GetFullPath(filePath);
    }

    public ReportScheduleDto Get()
    {
        try
        {
            lock (_gate)
            {
                if (File.Exists(_filePath))
                {
                    ReportScheduleDto? loaded = JsonSerializer.Deserialize<ReportScheduleDto>(File.ReadAllText(_filePath), Json);
                    if (loaded is not null)
                    {
                        return Normalize(loaded);
                    }
                }
            }
        }
        catch
        {
            // missing/unreadable file ⇒ falls through to the disabled default
        }

        return new ReportScheduleDto(false, ScheduleFrequency.Weekly, ReportKind.Scan, ReportFormat.Html, DefaultHour);
    }

    public ReportScheduleDto Set(ReportScheduleDto schedule)
    {
        ReportScheduleDto normalized = Normalize(schedule);
        try
        {
            lock (_gate)
            {
                string? dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(_filePath, JsonSerializer.Serialize(normalized, Json));
            }
        }
        catch
        {
            // best-effort
        }

        // Returned even when the write failed, so the caller sees the clamped values but cannot
        // tell that nothing was saved.
        return normalized;
    }

    /// <summary>
    /// Also accepts null, which yields the same disabled default that Get falls back to; Hour is
    /// clamped, e.g. 27 becomes 23 and -2 becomes 0.
    /// </summary>
    private static ReportScheduleDto Normalize(ReportScheduleDto? s) => new(
        s?.Enabled ?? false,
        s?.Frequency ?? ScheduleFrequency.Weekly,
        s?.Kind ?? ReportKind.Scan,
        s?.Format ?? ReportFormat.Html,
        Math.Clamp(s?.Hour ?? DefaultHour, 0, 23));
}
