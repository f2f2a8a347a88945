/*
 * Keeps a log of generated reports in one file, with one JSON-serialized `ReportHistoryItemDto`
 * per line, appended in call order. `Read` parses every line, reverses the list so the last
 * appended comes first, and trims it to the requested count. A shared lock serializes file access
 * within one instance. Both methods absorb I/O and parse failures: appends are silently dropped,
 * and reads skip bad lines or return an empty list.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>
/// Persistent report-generation history — the newest are served
/// first, so the Reports screen can show what was produced when. Testable
/// via an explicit base path.
/// </summary>
public sealed class ReportHistoryStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    public ReportHistoryStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("path required", nameof(filePath));
        }

        // The path is fixed to an absolute form at construction, so later changes to the process's
        // current directory do not move the file.
        _filePath = Path.GetFullPath(filePath);
    }

    public void Append(ReportHistoryItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            lock (_gate)
            {
                // Appending a single line keeps earlier entries untouched; each entry ends in a
                // newline, so `Read` can split on lines.
                File.AppendAllText(_filePath, JsonSerializer.Serialize(item) + Environment.NewLine);
            }
        }
        catch
        {
            // Bookkeeping must never fail report generation.
        }
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<ReportHistoryItemDto> Read(int max)
    {
        // A zero or negative count returns an empty list without touching the file.
        if (max <= 0)
        {
            return Array.Empty<ReportHistoryItemDto>();
        }

        try
        {
            if (!File.Exists(_filePath))
            {
                return Array.Empty<ReportHistoryItemDto>();
            }

            string[] lines;
            lock (_gate)
            {
                lines = File.ReadAllLines(_filePath);
            }

            var all = new List<ReportHistoryItemDto>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var item = JsonSerializer.Deserialize<ReportHistoryItemDto>(line);
                    if (item is not null)
                    {
                        all.Add(item);
                    }
                }
                catch
                {
                    // Skip a corrupt line.
                }
            }

            // Entries were appended oldest first, so reversing gives newest first; with A..E in
            // the file and max 3 the result is E, D, C.
            all.Reverse();
            return all.Count > max ? all.GetRange(0, max) : all;
        }
        catch
        {
            return Array.Empty<ReportHistoryItemDto>();
        }
    }
}
