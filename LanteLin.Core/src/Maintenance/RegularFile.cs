using System.Runtime.InteropServices;

namespace LanteLin.Core.Maintenance;

/// <summary>
/// Whether a listed path is a regular file. On Linux a folder listing also names sockets, FIFOs and
/// devices (the service's own control pipe is a socket in its temp folder); statx tells them apart.
/// Elsewhere, or when the call fails, every listed file counts.
/// </summary>
internal static class RegularFile
{
    private const int AtFdCwd = -100;
    private const uint StatxType = 0x1;

    public static bool Is(string path)
    {
        if (!OperatingSystem.IsLinux()) return true;
        try
        {
            // struct statx keeps stx_mode (u16) at byte 28 on every architecture.
            var buffer = new byte[256];
            if (statx(AtFdCwd, path, 0, StatxType, buffer) != 0) return true;
            return (BitConverter.ToUInt16(buffer, 28) & 0xF000) == 0x8000;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return true;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int dirfd, string pathname, int flags, uint mask, byte[] statxbuf);
}
