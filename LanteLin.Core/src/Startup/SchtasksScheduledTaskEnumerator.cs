namespace LanteLin.Core.Startup;

/// <summary>Runs <c>schtasks /query /fo csv /v</c> and returns its output, or null when schtasks is not available.</summary>
public interface IScheduledTaskCommandRunner
{
    Task<string?> QueryAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Lists scheduled tasks as autostart entries from the verbose CSV output of schtasks. Read-only;
/// with schtasks absent or its output unreadable the list is empty.
/// </summary>
public sealed class SchtasksScheduledTaskEnumerator : IAutostartEnumerator
{
    private const string Location = "Task Scheduler";

    private readonly IScheduledTaskCommandRunner _runner;

    public SchtasksScheduledTaskEnumerator(IScheduledTaskCommandRunner runner)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    public async Task<IReadOnlyList<AutostartEntry>> EnumerateAsync(CancellationToken cancellationToken)
    {
        var output = await _runner.QueryAsync(cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(output) ? Array.Empty<AutostartEntry>() : Parse(output);
    }

    /// <summary>
    /// Parses the verbose CSV. The header row names the "TaskName" and "Task To Run" columns and is
    /// repeated for each task folder; without a header the default column positions (1 and 8) apply.
    /// A task listed once per trigger is reported once.
    /// </summary>
    public static IReadOnlyList<AutostartEntry> Parse(string csv)
    {
        var entries = new List<AutostartEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int nameColumn = 1, commandColumn = 8;
        foreach (var rawLine in csv.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = SplitCsv(line);
            var headerName = fields.FindIndex(f => f.Equals("TaskName", StringComparison.OrdinalIgnoreCase));
            if (headerName >= 0)
            {
                nameColumn = headerName;
                var headerCommand = fields.FindIndex(f => f.Equals("Task To Run", StringComparison.OrdinalIgnoreCase));
                if (headerCommand >= 0) commandColumn = headerCommand;
                continue;
            }

            if (fields.Count <= nameColumn) continue;
            var name = fields[nameColumn].Trim();
            if (name.Length == 0 || !seen.Add(name)) continue;
            var command = fields.Count > commandColumn ? fields[commandColumn].Trim() : null;
            entries.Add(new AutostartEntry(AutostartSource.ScheduledTask, Location, name, string.IsNullOrEmpty(command) ? null : command));
        }

        return entries;
    }

    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }

        fields.Add(current.ToString());
        return fields;
    }
}
