using System.Security.Cryptography;
using System.Text.Json;

namespace LanteLin.Licensing.Contracts;

/// <summary>
/// A structurally parsed -- but not signature-verified --
/// signed certificate envelope.
///
/// Members inside each dictionary are required to be strings. Anything else would
/// make the install value opaque (a number could come back as "9.000E-10" or
/// "1.0E+08"), and the third party would have to guess which number was presented.
///
/// CanonicalCertificateBytes is the bytes that were signed, and the same bytes a
/// re-encoding would produce; the parser proves that before returning. Exposing
/// them removes the other common way to get this wrong: rebuilding the canonical
/// form from the dictionary before verifying the signature.
/// </summary>
public sealed record RawSignedCertificateV2(
    IReadOnlyDictionary<string, string> Members,
    byte[] Signature,
    byte[] CanonicalCertificateBytes);
