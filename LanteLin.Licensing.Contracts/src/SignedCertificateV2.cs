/*
 * Pairs a V2 certificate with its raw signature bytes.
 */
namespace LanteLin.Licensing.Contracts;

public sealed record SignedCertificateV2(CertificateV2 Certificate, byte[] Signature);
