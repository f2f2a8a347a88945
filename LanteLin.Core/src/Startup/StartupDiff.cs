/*
 * Compares a baseline list and a current list of autostart entries and returns only what differs
 * between them. Both lists are keyed by source, location and name. Keys found only in the current
 * list become Added, and keys whose commands differ become Modified. Keys found only in the
 * baseline become Removed, and these come after all Added and Modified results.
 */
namespace LanteLin.Core.Startup;

public static class StartupDiff
{
    /// <summary>Change-only compare. Identity is (Source, Location, Name); a changed command becomes Modified (carrying the previous command).</summary>
    public static IReadOnlyList<StartupChange> Compare(
        IReadOnlyList<AutostartEntry> baseline,
        IReadOnlyList<AutostartEntry> current)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var baseMap = ToMap(baseline);
        var curMap = ToMap(current);
        var changes = new List<StartupChange>();

        foreach (var (key, entry) in curMap)
        {
            if (!baseMap.TryGetValue(key, out var previous))
            {
                changes.Add(new StartupChange(StartupChangeType.Added, entry));
            }
            else if (!CommandEquals(previous.Command, entry.Command))
            {
                changes.Add(new StartupChange(StartupChangeType.Modified, entry, previous.Command));
            }
        }

        foreach (var (key, entry) in baseMap)
        {
            if (!curMap.ContainsKey(key))
                changes.Add(new StartupChange(StartupChangeType.Removed, entry));
        }

        return changes;
    }

    private static Dictionary<string, AutostartEntry> ToMap(IReadOnlyList<AutostartEntry> entries)
    {
        // Keys match ignoring case. A later entry with the same key overwrites an earlier one, so
        // duplicates collapse to the last entry seen.
        var map = new Dictionary<string, AutostartEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
            map[Key(entry)] = entry;
        return map;
    }

    private static string Key(AutostartEntry entry)
        => $"{entry.Source}|{entry.Location}|{entry.Name}";

    /// <summary>
    /// A null command equals an empty one and case is ignored, so "a.exe" against "A.EXE" produces
    /// no Modified change, while "a.exe" against "b.exe" does.
    /// </summary>
    private static bool CommandEquals(string? a, string? b)
        => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}
