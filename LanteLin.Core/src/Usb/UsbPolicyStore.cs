using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Usb;

/// <summary>
/// Durable local USB policy record (JSON file). Unknown or missing values fall back
/// to Mode "Allow" with scan-on-insert enabled.
/// </summary>
public sealed class UsbPolicyStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// This list gives the canonical casing. Input is matched ignoring case and then stored in this
    /// casing, so "readonly" becomes "ReadOnly".
    /// </summary>
    private static readonly string[] ValidModes = { "Allow", "ReadOnly", "Block", "AuditOnly" };

    private readonly string _filePath;
    private readonly object _gate = new();

    public UsbPolicyStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("path required", nameof(filePath));
        }
        _filePath = Path.GetFullPath(filePath);
    }

    public UsbPolicyDto Get()
    {
        try
        {
            // The read takes the same lock as Set, so it does not interleave with this instance's
            // writes.
            lock (_gate)
            {
                if (File.Exists(_filePath))
                {
                    var stored = JsonSerializer.Deserialize<UsbPolicyDto>(File.ReadAllText(_filePath), Json);
                    if (stored is not null)
                    {
                        return Normalize(stored);
                    }
                }
            }
        }
        catch
        {
        }
        // A missing file, unreadable JSON or a literal "null" all yield Allow with scan-on-insert
        // enabled.
        return new UsbPolicyDto("Allow", true);
    }

    public UsbPolicyDto Set(UsbPolicyDto policy)
    {
        var normalized = Normalize(policy);
        lock (_gate)
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // A write failure propagates to the caller, so a value that was not persisted is
            // never returned as stored.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(normalized, Json));
        }
        return normalized;
    }

    private static UsbPolicyDto Normalize(UsbPolicyDto? policy)
    {
        // A null policy, null mode or unknown mode becomes "Allow". A missing ScanOnInsert becomes
        // true.
        var mode = ValidModes.FirstOrDefault(m => string.Equals(m, policy?.Mode, StringComparison.OrdinalIgnoreCase)) ?? "Allow";
        return new UsbPolicyDto(mode, policy?.ScanOnInsert ?? true);
    }
}
