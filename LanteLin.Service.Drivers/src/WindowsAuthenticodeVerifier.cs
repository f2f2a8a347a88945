/*
 * Checks a file's Authenticode signature by building the WinTrust structures in unmanaged memory
 * and calling WinVerifyTrust. Only after a successful check does it read the signing certificate
 * from the file to get its simple name. An exception or any non-zero WinVerifyTrust result gives
 * an invalid result. The unmanaged file-info block is released in finally on every path.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LanteLin.Service.Drivers;

/// <summary>Result of one Authenticode check: valid or not, the signer's name, and the reason.</summary>
public sealed record AuthenticodeResult(bool Valid, string? SignerSubject, DriverReasonCode Reason);

/// <summary>
/// Authenticode through WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI), and the
/// signer's common name from the embedded signing certificate. Off Windows nothing can be
/// verified, so the answer is "not valid" (fail-closed); nothing throws.
/// </summary>
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// WinTrust flag values: no UI, no revocation checks, a file subject, and no state kept between
    /// calls, so no closing call is needed.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0;

    /// <summary>
    /// Field order must match the native struct; the Unicode char set marshals FilePath as a wide
    /// string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint StructSize;
        public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    /// <summary>
    /// Fields not set below stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint StructSize;
        public nint PolicyCallbackData, SIPClientData;
        public uint UIChoice, RevocationChecks, UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData, URLReference;
        public uint ProvFlags, UIContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WINTRUST_DATA data);

    public AuthenticodeResult Verify(string filePath)
    {
        if (!OperatingSystem.IsWindows()) return new AuthenticodeResult(false, null, DriverReasonCode.SignatureInvalid);
        nint fileInfo = 0;
        try
        {
            // StructSize tells WinTrust which size of each struct it was given.
            var file = new WINTRUST_FILE_INFO { StructSize = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), FilePath = filePath };
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            // StructureToPtr makes a native copy of FilePath, which only DestroyStructure in
            // finally releases.
            Marshal.StructureToPtr(file, fileInfo, false);
            var data = new WINTRUST_DATA
            {
                StructSize = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                UIChoice = WTD_UI_NONE,
                RevocationChecks = WTD_REVOKE_NONE,
                UnionChoice = WTD_CHOICE_FILE,
                FileInfo = fileInfo,
                StateAction = WTD_STATEACTION_IGNORE,
            };
            var action = GenericVerifyV2;
            // Zero means the signature verified; any other status returns SignatureInvalid without
            // reading the certificate.
            if (WinVerifyTrust(-1, ref action, ref data) != 0)
                return new AuthenticodeResult(false, null, DriverReasonCode.SignatureInvalid);

#pragma warning disable SYSLIB0057 // the signer of a signed file, not a certificate file
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
#pragma warning restore SYSLIB0057
            // Subject's simple name, usually its common name; an empty name becomes null while the
            // result stays valid.
            string subject = signer.GetNameInfo(X509NameType.SimpleName, false);
            return new AuthenticodeResult(true, string.IsNullOrEmpty(subject) ? null : subject, DriverReasonCode.Ok);
        }
        catch
        {
            return new AuthenticodeResult(false, null, DriverReasonCode.SignatureInvalid);
        }
        finally
        {
            // Zero means nothing was allocated, so there is nothing to free.
            if (fileInfo != 0)
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfo);
                Marshal.FreeHGlobal(fileInfo);
            }
        }
    }
}
