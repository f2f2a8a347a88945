/*
 * Unpacks an image-load event's flag word into mode and signature facts read by the adapter and
 * the correlator.
 */
namespace LanteLin.Service.Drivers;

/// <summary>
/// Decoded evidence Flags for an image-load wire record (v5).
/// </summary>
public readonly record struct KernelImageEvidence(
    bool SystemModeImage,
    bool SignatureInfoAvailable,
    bool Signed,
    uint SignatureLevel,
    uint SignatureType)
{
    public static KernelImageEvidence Decode(uint flags)
    {
        bool systemModeImage = (flags & 1u) != 0;
        bool signatureInfoAvailable = (flags & 2u) != 0;
        bool signed = (flags & 4u) != 0;
        // Bits 0–2 are booleans, bits 8–11 hold the level and bits 12–14 the type. For example,
        // 0x3203 gives level 2, type 3, system mode and info available, and unsigned.
        uint signatureLevel = (flags >> 8) & 0xFu;
        uint signatureType = (flags >> 12) & 0x7u;
        return new KernelImageEvidence(systemModeImage, signatureInfoAvailable, signed, signatureLevel, signatureType);
    }
}
