// Stands in for: imgtool, which signs a firmware build into an MCUboot v1 image; and MCUboot's own
// reading of such an image (version, SHA-256 TLV, whether the hash matches).
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZalnelioDevice;

public static class McubootImageBuilder
{
    public const uint Magic = 0x96F3B83D;
    public const int HeaderSize = 32;

    /// <summary>A minimal image: 32-byte header, the body, and a TLV area holding the SHA-256 of header and body.</summary>
    public static byte[] Build(byte major, byte minor, ushort revision, uint build, byte[] body)
    {
        var image = new byte[HeaderSize + body.Length + 4 + 4 + 32];
        var s = image.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(s, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(s[8..], HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(s[12..], (uint)body.Length);
        s[20] = major; s[21] = minor;
        BinaryPrimitives.WriteUInt16LittleEndian(s[22..], revision);
        BinaryPrimitives.WriteUInt32LittleEndian(s[24..], build);
        body.CopyTo(s[HeaderSize..]);
        var tlv = s[(HeaderSize + body.Length)..];
        BinaryPrimitives.WriteUInt16LittleEndian(tlv, 0x6907);
        BinaryPrimitives.WriteUInt16LittleEndian(tlv[2..], 4 + 4 + 32);
        tlv[4] = 0x10;
        BinaryPrimitives.WriteUInt16LittleEndian(tlv[6..], 32);
        SHA256.HashData(s[..(HeaderSize + body.Length)], tlv[8..]);
        return image;
    }

    /// <summary>A simulated firmware build: the body names its variant, so the device knows what it becomes.</summary>
    public static byte[] Firmware(string variant, string version)
    {
        var v = version.Split('.').Select(byte.Parse).ToArray();
        var body = Encoding.ASCII.GetBytes($"ZALNELIO-FW variant={variant} version={version}\n" + new string('.', 20000));
        return Build(v[0], v[1], v[2], 0, body);
    }

    /// <summary>What MCUboot reads off an image: version, the hash its TLV states, whether that hash is right, and the variant.</summary>
    public static (string Version, byte[] Hash, bool Valid, string? Variant) Inspect(byte[] image)
    {
        var s = image.AsSpan();
        if (s.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(s) != Magic) return ("", [], false, null);
        int hdr = BinaryPrimitives.ReadUInt16LittleEndian(s[8..]), prot = BinaryPrimitives.ReadUInt16LittleEndian(s[10..]);
        int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(s[12..]);
        var version = $"{s[20]}.{s[21]}.{BinaryPrimitives.ReadUInt16LittleEndian(s[22..])}";
        var build = BinaryPrimitives.ReadUInt32LittleEndian(s[24..]);
        if (build != 0) version += $"+{build}";
        int tlv = hdr + size + prot;
        if (tlv + 8 + 32 > s.Length || s[tlv + 4] != 0x10) return (version, [], false, null);
        var hash = s.Slice(tlv + 8, 32).ToArray();
        var valid = SHA256.HashData(s[..(hdr + size)]).AsSpan().SequenceEqual(hash);
        var text = Encoding.ASCII.GetString(s.Slice(hdr, Math.Min(size, 80)));
        var at = text.IndexOf("variant=", StringComparison.Ordinal);
        var variant = at < 0 ? null : text[(at + 8)..].Split(' ', '\n')[0];
        return (version, hash, valid, variant);
    }
}
