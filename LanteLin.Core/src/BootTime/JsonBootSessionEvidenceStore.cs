using LanteLin.Contracts;

namespace LanteLin.Core.BootTime;

/// <summary>
/// JSON-lines store of boot-session evidence, one line per boot session (the first check of that
/// boot). Appends are serialized in-process; torn or undecodable lines are skipped on read.
/// </summary>
public sealed class JsonBootSessionEvidenceStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public JsonBootSessionEvidenceStore(string jsonlPath) => _path = jsonlPath;

    /// <summary>Best-effort: a failed write loses the row, never the caller.</summary>
    public void Append(BootSessionEvidenceDto session)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string line = IpcJson.Serialize(session) + Environment.NewLine;
            lock (_gate) File.AppendAllText(_path, line);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Up to <paramref name="max"/> sessions, newest first; a missing file gives an empty list.</summary>
    public IReadOnlyList<BootSessionEvidenceDto> Read(int max)
    {
        try
        {
            string[] lines;
            lock (_gate)
            {
                if (!File.Exists(_path)) return Array.Empty<BootSessionEvidenceDto>();
                lines = File.ReadAllLines(_path);
            }
            var rows = new List<BootSessionEvidenceDto>();
            for (int i = lines.Length - 1; i >= 0 && rows.Count < max; i--)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                try
                {
                    var row = IpcJson.Deserialize<BootSessionEvidenceDto>(lines[i]);
                    if (row is not null) rows.Add(row);
                }
                catch { }
            }
            return rows;
        }
        catch { return Array.Empty<BootSessionEvidenceDto>(); }
    }
}
