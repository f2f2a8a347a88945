using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LanteLin.Service.Utilities;

/// <summary>
/// Authenticode through WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI, no revocation
/// fetch) and the signer certificate of a signed file. Null results mean the API is absent.
/// </summary>
internal static class WinTrust
{
    public const int Success = 0;
    public const int NoSignature = unchecked((int)0x800B0100);
    public const int SubjectFormUnknown = unchecked((int)0x800B0003);
    public const int ProviderUnknown = unchecked((int)0x800B0001);
    public const int CertExpired = unchecked((int)0x800B0101);

    private static Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>The WinVerifyTrust result for the file, or null off Windows or when wintrust.dll is missing.</summary>
    public static int? Verify(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,        // WTD_UI_NONE
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,     // WTD_CHOICE_FILE
                pFile = pFile,
                dwProvFlags = 0x1000,  // WTD_CACHE_ONLY_URL_RETRIEVAL: no network
            };
            return WinVerifyTrust(IntPtr.Zero, ref GenericVerifyV2, ref data);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    /// <summary>The certificate that signed the file, or null when unsigned or off Windows.</summary>
    public static X509Certificate2? Signer(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
#pragma warning disable SYSLIB0057
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        }
        catch
        {
            return null;
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
