using System.Security.Cryptography;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Reads an application image's <b>MCUboot</b> v1.x header — the standard one produced
/// by <c>imgtool</c>: the firmware version and the SHA-256 carried in the trailing TLV area.
/// </summary>
internal static class McubootImage
{
    private const uint HeaderMagic = 0x96F3B83D;   // v1 image-header magic, little-endian
    private const ushort TlvInfoMagic = 0x6907;    // TLV info magic, after the protected TLV area
    private const byte TlvSha256 = 0x10;
    private const int TlvEntryHeaderSize = 4;

    /// <summary>The version in the image header, or null if the image is unreadable.</summary>
    public static McubootVersion? TryReadVersion(ReadOnlySpan<byte> image)
    {
        // The build number ends at byte 28, so shorter input has no readable version.
        if (image.Length < 28) return null;
        if (BitConverter.ToUInt32(image[..4]) != HeaderMagic) return null;
        return new McubootVersion(
            image[20], image[21],                 // imgtool v1 layout: revision u16, build u32 at offset 24
            BitConverter.ToUInt16(image.Slice(22, 2)),
            (int)BitConverter.ToUInt32(image.Slice(24, 4)));
    }

    /// <summary>
    /// Locates the "TLV info" block — it starts at <c>header_size + img_size + protected_tlv_size</c> —
    /// and returns the value of its SHA-256 entry, or null if the image isn't a recognisable
    /// MCUboot v1 image or carries no SHA-256 TLV.
    /// </summary>
    public static byte[]? TryReadSha256(ReadOnlySpan<byte> image)
    {
        // Bytes 8 to 16 hold the header, protected-TLV and image sizes read below.
        if (image.Length < 16) return null;
        if (BitConverter.ToUInt32(image[..4]) != HeaderMagic) return null;
        int hdrSize = BitConverter.ToUInt16(image.Slice(8, 2));
        int protectedTlvSize = BitConverter.ToUInt16(image.Slice(10, 2));
        long imgSize = BitConverter.ToUInt32(image.Slice(12, 4));

        // Summed as long so the 16- and 32-bit fields cannot overflow. For example, a 0x200 header
        // and a 0x1000 image with no protected TLVs put the block at 0x1200.
        long tlvOff = hdrSize + imgSize + protectedTlvSize;
        // Four bytes must remain for the magic and the total length.
        if (tlvOff < 0 || tlvOff + 4 > image.Length) return null;
        var tlv = image[(int)tlvOff..];
        if (BitConverter.ToUInt16(tlv[..2]) != TlvInfoMagic) return null;

        // The total includes the 4-byte info header, which is why entries start at t = 4. It is
        // clamped so a bad value cannot read past the image.
        int total = BitConverter.ToUInt16(tlv.Slice(2, 2));
        if (total > tlv.Length) total = tlv.Length;

        int t = 4;
        while (t + 4 <= total)
        {
            byte type = tlv[t];
            int len = BitConverter.ToUInt16(tlv.Slice(t + 2, 2));
            int valueStart = t + 4;
            if (valueStart + len > total) return null;
            if (type == TlvSha256) return tlv.Slice(valueStart, len).ToArray();
            t = valueStart + len;
            if (len == 0 && type == 0) return null;   // malformed/padded — stop rather than loop
        }
        return null;
    }
}
