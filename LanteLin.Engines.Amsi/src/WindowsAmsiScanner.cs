using System.Runtime.InteropServices;

namespace LanteLin.Engines.Amsi;

/// <summary>
/// AMSI through amsi.dll (AmsiInitialize, AmsiScanBuffer). The context is opened once in the
/// constructor; off Windows, or when amsi.dll or a provider is absent, the scanner reports
/// itself unavailable and every scan answers Unavailable.
/// </summary>
public sealed class WindowsAmsiScanner : IAmsiScanner
{
    // AMSI_RESULT ranges (amsi.h).
    private const int AmsiResultBlockedByAdminStart = 0x4000;
    private const int AmsiResultBlockedByAdminEnd = 0x4fff;
    private const int AmsiResultDetected = 32768;

    private readonly IntPtr _context;

    public WindowsAmsiScanner(string appName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);
        if (!OperatingSystem.IsWindows())
        {
            Health = new AmsiHealth(AmsiState.Unavailable, "AMSI is only available on Windows");
            return;
        }

        try
        {
            int hr = AmsiInitialize(appName, out _context);
            Health = hr == 0 && _context != IntPtr.Zero
                ? new AmsiHealth(AmsiState.Available, "AMSI initialized")
                : new AmsiHealth(AmsiState.Unavailable, $"AmsiInitialize failed (0x{hr:X8})");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Health = new AmsiHealth(AmsiState.Unavailable, "amsi.dll is not available: " + ex.Message);
        }
    }

    public AmsiHealth Health { get; }

    public AmsiScanResult ScanBuffer(byte[] content, string contentName)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (Health.State != AmsiState.Available)
        {
            return new AmsiScanResult(AmsiScanOutcome.Unavailable, 0, Health.Message);
        }

        try
        {
            int hr = AmsiScanBuffer(_context, content, (uint)content.Length, contentName, IntPtr.Zero, out int result);
            if (hr != 0)
            {
                return new AmsiScanResult(AmsiScanOutcome.Error, 0, $"AmsiScanBuffer failed (0x{hr:X8})");
            }

            if (result >= AmsiResultDetected)
            {
                return new AmsiScanResult(AmsiScanOutcome.Detected, result, "AMSI provider detected malware");
            }

            return result is >= AmsiResultBlockedByAdminStart and <= AmsiResultBlockedByAdminEnd
                ? new AmsiScanResult(AmsiScanOutcome.BlockedByAdmin, result, "blocked by administrator policy")
                : new AmsiScanResult(AmsiScanOutcome.Clean, result, "not detected");
        }
        catch (Exception ex)
        {
            return new AmsiScanResult(AmsiScanOutcome.Error, 0, "AmsiScanBuffer threw: " + ex.Message);
        }
    }

    [DllImport("amsi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AmsiInitialize(string appName, out IntPtr amsiContext);

    [DllImport("amsi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AmsiScanBuffer(IntPtr amsiContext, byte[] buffer, uint length, string contentName, IntPtr amsiSession, out int result);
}
