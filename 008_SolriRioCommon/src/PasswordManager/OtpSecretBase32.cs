/*
 * Turns a base32 OTP secret (letters in either case plus digits 2 to 7) into raw bytes, packing
 * each character's 5-bit value into a byte buffer from the high bits downward. TryValidate reuses
 * Decode and turns its FormatException into false.
 */
namespace SolriRio.Common.PasswordManager;

public static class OtpSecretBase32
{
    private const char PaddingChar = '=';

    public static bool TryValidate(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret)) return false;
        // The whitespace check comes first because Decode throws ArgumentException, not
        // FormatException, for that case.
        try { Decode(secret); return true; } catch (FormatException) { return false; }
    }

    public static byte[] Decode(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret)) throw new ArgumentException("OTP secret must not be empty.", nameof(secret));
        int length = 0; var chars = new char[secret.Length];
        // Spaces and '=' are skipped anywhere in the string, not only at the end.
        foreach (char c in secret) { if (c == ' ' || c == PaddingChar) continue; chars[length++] = c; }
        if (length == 0) throw new FormatException("OTP secret is not valid base32.");
        // Rounds down, so 16 characters (80 bits) give 10 bytes and trailing bits are dropped;
        // bitsLeft counts the free low bits in current.
        var output = new byte[length * 5 / 8]; byte current = 0; int bitsLeft = 8, outputIndex = 0;
        for (int i = 0; i < length; i++) {
            int value = CharToValue(chars[i]);
            if (bitsLeft > 5) { int bitsToShift = bitsLeft - 5; int temp = value << bitsToShift; current = (byte)(current | temp); bitsLeft -= 5; }
            else { int bitsToShift = 5 - bitsLeft; int temp = value >> bitsToShift; current = (byte)(current | temp); output[outputIndex++] = current; int stayBits = 3 + bitsLeft; current = (byte)(value << stayBits); bitsLeft += 3; }
        }
        if (outputIndex != output.Length) output[outputIndex] = current;
        return output;
    }

    private static int CharToValue(char c) => c switch {
        >= 'A' and <= 'Z' => c - 0x41,
        >= '2' and <= '7' => c - 0x18,
        >= 'a' and <= 'z' => c - 0x61,
        _ => throw new FormatException("OTP secret is not valid base32.")
    };
}
