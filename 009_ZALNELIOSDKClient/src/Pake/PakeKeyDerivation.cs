using System.Text;

namespace ZALNELIO.Pake;

/// <summary>
/// The PIN rule the PAKE key derivation accepts: 4 to 63 bytes of UTF-8 with no NUL, and at least
/// a given number of code points.
/// </summary>
public static class PakeKeyDerivation
{
    public static bool IsValidPin(byte[] utf8, int minCodePoints)
    {
        if (utf8.Length is < 4 or > 63 || Array.IndexOf(utf8, (byte)0) >= 0)
            return false;
        int n = 0;
        foreach (var _ in Encoding.UTF8.GetString(utf8).EnumerateRunes()) n++;
        return n >= minCodePoints;
    }
}
