using System.Management;

namespace LanteLin.Service.Utilities;

/// <summary>
/// One WMI query as plain property bags. Off Windows, or when the namespace or class is missing
/// or access is denied, the list is empty.
/// </summary>
internal static class Wmi
{
    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string query, string scope = @"root\cimv2")
    {
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        if (!OperatingSystem.IsWindows()) return rows;
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in item.Properties) row[p.Name] = p.Value;
                    rows.Add(row);
                }
            }
        }
        catch
        {
        }

        return rows;
    }
}
