using System;
using System.Linq;

namespace SolriRio.Hotkeys;

/// <summary>
/// Parses the persisted <see cref="HotkeyBinding.Keystroke"/> string into the
/// <c>(Modifiers, VirtualKey)</c> pair required by Win32 <c>RegisterHotKey</c>.
/// </summary>
/// <remarks>
/// Tokens are joined with <c>+</c> and matched case-insensitively.
/// Each token is also tolerated when it carries a trailing " Key" suffix.
/// An unknown modifier or key makes <see cref="TryParse"/> return <c>false</c>.
/// </remarks>
public static class HotkeyKeystrokeParser
{
    /// <summary>
    /// Values for the RegisterHotKey fsModifiers flags.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;

    /// <summary>
    /// Tries to parse a chord. Returns <c>true</c> when at least one modifier and a known key are found.
    /// </summary>
    public static bool TryParse(string? keystroke, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(keystroke))
        {
            return false;
        }

        // A chord such as "Ctrl + Shift + K" becomes CTRL, SHIFT and K; empty pieces from
        // "Ctrl++K" are dropped.
        var tokens = keystroke
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeToken)
            .Where(s => s.Length > 0)
            .ToList();

        if (tokens.Count < 2)
        {
            // Need at least one modifier and one key.
            return false;
        }

        // The last token is always the key and all earlier ones must be modifiers, so "K+Ctrl"
        // fails.
        var keyToken = tokens[^1];
        for (var i = 0; i < tokens.Count - 1; i++)
        {
            switch (tokens[i])
            {
                case "CONTROL":
                case "CTRL": modifiers |= ModControl; break;
                case "ALT": modifiers |= ModAlt; break;
                case "SHIFT": modifiers |= ModShift; break;
                // Repeated modifiers are OR-ed, so "Ctrl+Ctrl+A" parses the same as "Ctrl+A".
                case "WINDOWS" or "WIN": modifiers |= ModWin; break;
                default:
                    // Unknown modifier — refuse the whole binding rather than silently dropping it.
                    return false;
            }
        }

        if (TryMapKeyToken(keyToken, out var vk))
        {
            virtualKey = vk;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Strips a trailing case-insensitive <c> Key</c> suffix and uppercases.
    /// </summary>
    private static string NormalizeToken(string token)
    {
        var t = token.Trim();
        if (t.EndsWith(" Key", StringComparison.OrdinalIgnoreCase))
        {
            // "Ctrl Key" becomes "Ctrl"; a lone "Key" has no leading space and is left as it is.
            t = t[..^" Key".Length].Trim();
        }
        return t.ToUpperInvariant();
    }

    private static bool TryMapKeyToken(string upperToken, out uint vk)
    {
        vk = 0;
        // Single-letter token → its ASCII (and VK_A..VK_Z are the same numbers).
        if (upperToken.Length == 1)
        {
            var c = upperToken[0];
            if (c is >= 'A' and <= 'Z')
            {
                vk = c;
                return true;
            }
            if (c is >= '0' and <= '9')
            {
                vk = c; // VK_0..VK_9 = '0'..'9'
                return true;
            }
        }
        // F1..F12 → VK_F1 (0x70) .. VK_F12 (0x7B).
        if (upperToken.StartsWith('F') && upperToken.Length >= 2
            && int.TryParse(upperToken[1..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) is true)
        {
            if (n is >= 1 and <= 12)
            {
                vk = (uint)(0x70 + (n - 1));
                return true;
            }
        }
        return false;
    }
}
