/*
 * Packs an OTP's eight-digit choice and hash algorithm into one byte and unpacks it again; ToByte
 * and the byte constructor use the same layout. Bit 7 is set and bits 6 to 4 are clear. Bits 3 and
 * 2 give the hash (00 SHA1, 01 SHA256, 10 SHA512), and bits 1 and 0 are 01 for eight digits and 00
 * otherwise. For example, SHA256 with eight digits is 0x85 and the default is 0x80.
 */
namespace SolriRio.Common.PasswordManager.Storage;

public sealed class OtpFlags
{
    public bool IsEightDigits { get; init; }
    public HashAlgoritmCode HashAlgorithm { get; init; }
    /// <summary>
    /// True exactly when the flags equal DefaultOtpFlags.
    /// </summary>
    public bool IsDefault => !IsEightDigits && HashAlgorithm == HashAlgoritmCode.Sha1;

    public static OtpFlags DefaultOtpFlags { get; } = new OtpFlags(false, HashAlgoritmCode.Sha1);

    public OtpFlags(bool isEightDigits, HashAlgoritmCode hashAlgorithm)
    {
        IsEightDigits = isEightDigits;
        HashAlgorithm = hashAlgorithm;
    }

    public OtpFlags(byte data)
    {
        byte bit0 = (byte)(GetBit(data, 0) ? 1 : 0);
        byte bit1 = (byte)(GetBit(data, 1) ? 1 : 0);
        byte bit2 = (byte)(GetBit(data, 2) ? 1 : 0);
        byte bit3 = (byte)(GetBit(data, 3) ? 1 : 0);

        byte bit4 = (byte)(GetBit(data, 4) ? 1 : 0);
        byte bit5 = (byte)(GetBit(data, 5) ? 1 : 0);
        byte bit6 = (byte)(GetBit(data, 6) ? 1 : 0);
        byte bit7 = (byte)(GetBit(data, 7) ? 1 : 0);

        // Any byte outside the layout throws ArgumentException: for example 0x00 fails this marker
        // check, and 0x8C fails the hash check because bits 3 and 2 are both set.
        if (bit7 != 1 || bit6 != 0 || bit5 != 0 || bit4 != 0)
            throw new ArgumentException("Wrong data", "data");

        if (bit3 == 0 && bit2 == 0)
            HashAlgorithm = HashAlgoritmCode.Sha1;
        else if (bit3 == 0 && bit2 == 1)
            HashAlgorithm = HashAlgoritmCode.Sha256;
        else if (bit3 == 1 && bit2 == 0)
            HashAlgorithm = HashAlgoritmCode.Sha512;
        else
            throw new ArgumentException("Wrong data", "data");

        if (bit1 == 0 && bit0 == 0)
            IsEightDigits = false;
        else if (bit1 == 0 && bit0 == 1)
            IsEightDigits = true;
        else
            throw new ArgumentException("Wrong data", "data");
    }

    /// <summary>
    /// Compares values without overriding Equals; null gives false.
    /// </summary>
    public bool IsEqual(OtpFlags flags)
    {
        if (flags == null)
            return false;

        if (HashAlgorithm != flags.HashAlgorithm)
            return false;

        if (IsEightDigits != flags.IsEightDigits)
            return false;

        return true;
    }

    public byte ToByte()
    {
        // Starts with every bit clear, so the clearing calls below only make the layout explicit.
        byte res = 0;
        SetBit(ref res, 7, true);
        SetBit(ref res, 6, false);
        SetBit(ref res, 5, false);
        SetBit(ref res, 4, false);
        switch (HashAlgorithm)
        {
            case HashAlgoritmCode.Sha1:
                SetBit(ref res, 3, false);
                SetBit(ref res, 2, false);
                break;
            case HashAlgoritmCode.Sha256:
                SetBit(ref res, 3, false);
                SetBit(ref res, 2, true);
                break;
            case HashAlgoritmCode.Sha512:
                SetBit(ref res, 3, true);
                SetBit(ref res, 2, false);
                break;
            // A hash value outside the three listed cases cannot be encoded and throws.
            default: throw new ArgumentOutOfRangeException("HashAlgorithm");
        }
        if (IsEightDigits)
        {
            SetBit(ref res, 1, false);
            SetBit(ref res, 0, true);
        }
        else
        {
            SetBit(ref res, 1, false);
            SetBit(ref res, 0, false);
        }

        return res;
    }

    private static bool GetBit(byte value, int position)
    {
        return (value & (1 << position)) != 0;
    }

    private static void SetBit(ref byte value, int position, bool bit)
    {
        if (bit)
            value = (byte)(value | (1 << position));
        else
            value = (byte)(value & (~(1 << position)));
    }
}
