/*
 * Wraps raw Win32 device I/O so callers get results or null instead of errors. Open maps
 * CreateFileW's last error onto a KernelDriverAvailability, Control runs one DeviceIoControl on an
 * open handle, and Call chains the two and closes the handle afterwards. Query builds on Call to
 * read one fixed-size struct, while Read, ToBytes and ReadRecords convert between byte buffers and
 * marshalled structs. No state is kept between calls; each Call or Probe opens and closes its own
 * handle.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteLin.Service.Drivers;

/// <summary>
/// CreateFile + DeviceIoControl over a driver's Win32 device (METHOD_BUFFERED, structs marshalled
/// at their Pack=8 size). Off Windows, or when the device cannot be opened, every call reports
/// the driver not loaded and nothing throws.
/// </summary>
internal static class DriverDevice
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ_WRITE = 0x3;
    private const uint OPEN_EXISTING = 3;
    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_PATH_NOT_FOUND = 3;
    private const int ERROR_ACCESS_DENIED = 5;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device, uint ioControlCode, byte[]? inBuffer, int inBufferSize,
        byte[]? outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    /// <summary>Opens the device; null (with the reason in availability) when it cannot.</summary>
    public static SafeFileHandle? Open(string devicePath, bool write, out KernelDriverAvailability availability)
    {
        // Set before the platform check so the out parameter already holds NotLoaded when a
        // non-Windows host returns early.
        availability = KernelDriverAvailability.NotLoaded;
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Read access is always requested and write access only when asked, so write=true
            // yields GENERIC_READ|GENERIC_WRITE. OPEN_EXISTING means the device must already
            // exist, so a missing device makes the open fail and nothing is created.
            var handle = CreateFileW(devicePath, GENERIC_READ | (write ? GENERIC_WRITE : 0u),
                FILE_SHARE_READ_WRITE, 0, OPEN_EXISTING, 0, 0);
            if (!handle.IsInvalid)
            {
                availability = KernelDriverAvailability.Available;
                return handle;
            }
            // The last error is captured before Dispose so that closing the invalid handle cannot
            // replace the code being classified.
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // File or path not found means no device object exists and reads as not loaded; any
            // code other than those and access denied becomes the generic Error.
            availability = error switch
            {
                ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND => KernelDriverAvailability.NotLoaded,
                ERROR_ACCESS_DENIED => KernelDriverAvailability.AccessDenied,
                _ => KernelDriverAvailability.Error,
            };
        }
        catch
        {
            availability = KernelDriverAvailability.Error;
        }
        return null;
    }

    public static KernelDriverAvailability Probe(string devicePath, bool write = false)
    {
        // Probe only reports whether opening worked; any handle it gets is closed at once by the
        // using declaration.
        using var handle = Open(devicePath, write, out var availability);
        return availability;
    }

    /// <summary>One request on an open handle; the reply trimmed to the bytes returned, or null on failure.</summary>
    public static byte[]? Control(SafeFileHandle handle, uint code, byte[]? input, int outputSize)
    {
        try
        {
            // With outputSize 0 or less no output buffer is passed, and a successful call then
            // yields an empty array instead of null, so callers can tell a success without a reply
            // from a failure.
            byte[]? output = outputSize > 0 ? new byte[outputSize] : null;
            if (!DeviceIoControl(handle, code, input, input?.Length ?? 0, output, outputSize, out int returned, 0))
                return null;
            // The reply is cut to the byte count the driver reported, capped at the buffer size; a
            // 64-byte buffer with 40 bytes returned gives a 40-byte array.
            return output is null ? Array.Empty<byte>() : output.AsSpan(0, Math.Min(returned, outputSize)).ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Opens, sends one request and closes.</summary>
    public static byte[]? Call(string devicePath, uint code, byte[]? input, int outputSize, bool write = false)
    {
        using var handle = Open(devicePath, write, out _);
        // A device that cannot be opened gives null, the same value as a failed request, so
        // callers see a single failure value.
        return handle is null ? null : Control(handle, code, input, outputSize);
    }

    /// <summary>A fixed-size reply read as <typeparamref name="T"/>; null when absent or short.</summary>
    public static T? Query<T>(string devicePath, uint code, byte[]? input = null) where T : struct
    {
        // The output size is the marshalled size of T, and a reply shorter than that is treated as
        // absent instead of being read in part.
        int size = Marshal.SizeOf<T>();
        byte[]? reply = Call(devicePath, code, input, size);
        return reply is not null && reply.Length >= size ? Read<T>(reply, 0) : null;
    }

    public static T Read<T>(byte[] buffer, int offset) where T : struct
    {
        // The array is pinned so its address stays fixed while PtrToStructure copies from it;
        // offset is added to that address in bytes.
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(pin.AddrOfPinnedObject() + offset); }
        finally { pin.Free(); }
    }

    public static byte[] ToBytes<T>(T value) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        // fDeleteOld is false because the freshly allocated buffer holds no earlier structure to
        // release.
        try { Marshal.StructureToPtr(value, pin.AddrOfPinnedObject(), false); }
        finally { pin.Free(); }
        return bytes;
    }

    /// <summary>Reads a header followed by at most header-declared records of <typeparamref name="TRecord"/>.</summary>
    public static List<TRecord> ReadRecords<TRecord>(byte[] reply, int offset, uint declared) where TRecord : struct
    {
        int size = Marshal.SizeOf<TRecord>();
        // fits counts whole records after offset, and Math.Max keeps it at zero when offset lies
        // past the end. With a 100-byte reply, offset 16 and 24-byte records, 3 records fit, so a
        // header declaring 5 yields 3 and one declaring 2 yields 2.
        int fits = Math.Max(0, (reply.Length - offset) / size);
        int count = (int)Math.Min(declared, (uint)fits);
        var records = new List<TRecord>(count);
        for (int i = 0; i < count; i++) records.Add(Read<TRecord>(reply, offset + i * size));
        return records;
    }
}
