using System.Runtime.InteropServices;

namespace LanteLin.Presentation.Simple;

/// <summary>
/// How long the signed-in user has been away from keyboard and mouse (user32
/// <c>GetLastInputInfo</c>). A negative value means it could not be read.
/// </summary>
internal static class UserIdle
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    public static long MillisecondsSinceLastInput()
    {
        if (!OperatingSystem.IsWindows()) return -1;
        try
        {
            var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info)) return -1;
            // Both counts are the 32-bit tick count, so the unsigned difference survives its
            // wrap-around every 49.7 days.
            return unchecked((uint)Environment.TickCount - info.dwTime);
        }
        catch
        {
            return -1;
        }
    }
}
