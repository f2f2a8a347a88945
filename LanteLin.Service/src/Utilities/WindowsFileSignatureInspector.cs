using LanteLin.Contracts;
using LanteLin.Core.Utilities;

namespace LanteLin.Service.Utilities;

/// <summary>
/// Authenticode check of one file (WinVerifyTrust) with its signer's subject and thumbprint.
/// Off Windows the answer carries an error and no verdict.
/// </summary>
public sealed class WindowsFileSignatureInspector : IFileSignatureInspector
{
    public VerifyFileSignatureResponse Inspect(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new VerifyFileSignatureResponse(false, null, false, false, null, null, "File not found.");
        var result = WinTrust.Verify(path);
        if (result is null)
            return new VerifyFileSignatureResponse(false, null, false, false, null, null,
                "Authenticode verification is only available on Windows.");

        using var signer = WinTrust.Signer(path);
        bool signed = signer is not null || result is not (WinTrust.NoSignature or WinTrust.SubjectFormUnknown or WinTrust.ProviderUnknown);
        bool expired = result == WinTrust.CertExpired || (signer is not null && signer.NotAfter.ToUniversalTime() < DateTime.UtcNow);
        string detail = result switch
        {
            WinTrust.Success => "The signature is valid and trusted.",
            WinTrust.NoSignature or WinTrust.SubjectFormUnknown or WinTrust.ProviderUnknown => "The file is not signed.",
            WinTrust.CertExpired => "The signing certificate has expired.",
            _ => $"The signature is not trusted (0x{result.Value:X8}).",
        };
        return new VerifyFileSignatureResponse(signed, signer?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
            result == WinTrust.Success, expired, signer?.Thumbprint, detail, null);
    }
}
