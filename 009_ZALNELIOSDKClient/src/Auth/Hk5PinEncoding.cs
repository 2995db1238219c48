/*
 * Turns a PIN string into its wire bytes: the text is NFC-normalized, encoded as UTF-8 that throws
 * on invalid input, checked against the PIN policy, and given a one-byte length prefix.
 * BuildLengthPrefixed builds on Encode and clears the intermediate bytes afterwards.
 */
using System.Text;
using ZALNELIO.Pake;

namespace ZALNELIO.SDK.Client.Auth;
public static class Hk5PinEncoding
{
    /// <summary>
    /// No byte-order mark is written, and a lone surrogate raises an error instead of becoming a
    /// replacement character.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8
        = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Encode a PIN to strict NFC UTF-8 (throws on a lone surrogate).</summary>
    public static byte[] Encode(string pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        // Normalizing first makes composed and decomposed forms of the same text, such as "é",
        // give the same bytes.
        try { return StrictUtf8.GetBytes(pin.Normalize(NormalizationForm.FormC)); }
        catch (ArgumentException ex)
        {
            throw new ArgumentException("PIN is not valid Unicode text.", nameof(pin), ex);
        }
    }

    /// <summary>Number of Unicode scalar values in a PIN (NFC-normalized).</summary>
    public static int CodePoints(string pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        int n = 0;
        // Counts runes, so a surrogate pair counts as one.
        foreach (var _ in pin.Normalize(NormalizationForm.FormC).EnumerateRunes()) n++;
        return n;
    }

    /// <summary>
    /// Build a <c>&lt;len&gt;&lt;pin&gt;</c> token for the wire body, checking
    /// the PIN policy first.
    /// </summary>
    public static byte[] BuildLengthPrefixed(string pin, string label)
    {
        if (string.IsNullOrEmpty(pin))
            throw new ArgumentException($"{label} must be non-empty.", nameof(pin));
        byte[] raw = Encode(pin);
        try
        {
            if (!PakeKeyDerivation.IsValidPin(raw, Hk5CredentialLimits.MinPinLength))
            {
                throw new ArgumentException(
                    $"{label} must be {Hk5CredentialLimits.MinPinLength} to {Hk5CredentialLimits.MaxPinLength} bytes of " +
                    $"UTF-8, at least {Hk5CredentialLimits.MinPinLength} characters, with no NUL.",
                    nameof(pin));
            }
            byte[] token = new byte[1 + raw.Length];
            // For example, a 4-byte PIN gives a 5-byte token whose first byte is 4.
            token[0] = (byte)raw.Length;
            raw.CopyTo(token, 1);
            return token;
        }
        finally
        {
            // Clears the plain PIN bytes on every exit, including when the policy check throws.
            Array.Clear(raw);
        }
    }
}
