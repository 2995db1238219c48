using System.Text;
using ZALNELIO.SDK.Client.Auth;

namespace ZALNELIO.Pake;

/// <summary>
/// The PIN rule the PAKE key derivation accepts: the PIN lengths of <see cref="Hk5CredentialLimits"/>, in bytes
/// of UTF-8 with no NUL, and at least a given number of code points.
/// </summary>
public static class PakeKeyDerivation
{
    public static bool IsValidPin(byte[] utf8, int minCodePoints)
    {
        if (utf8.Length is < Hk5CredentialLimits.MinPinLength or > Hk5CredentialLimits.MaxPinLength || Array.IndexOf(utf8, (byte)0) >= 0)
            return false;
        int n = 0;
        foreach (var _ in Encoding.UTF8.GetString(utf8).EnumerateRunes()) n++;
        return n >= minCodePoints;
    }
}
