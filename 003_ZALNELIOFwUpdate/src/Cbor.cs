/*
 * Encodes and decodes CBOR for SMP payloads. The writers append to a caller-owned List<byte>, and
 * each one goes through WriteTypeHeader, which puts the major type in the top three bits. Decode
 * walks one byte array with a shared index through Read. Read recurses for arrays and maps, takes
 * argument bytes from ReadLength, and checks bounds with Need before it touches data. Running out
 * of stack is turned into a FormatException.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// The CBOR subset SMP uses — nothing more. Definite lengths only, text and byte strings, unsigned
/// ints and booleans to encode; decoding also handles the indefinite maps and arrays the device emits.
/// </summary>
internal static class Cbor
{
    /// <summary>Writes a definite-length map header with <paramref name="count"/> pairs.</summary>
    public static void WriteMapHeader(List<byte> o, int count) => WriteTypeHeader(o, 5, (ulong)count);

    /// <summary>Writes a UTF-8 text string.</summary>
    public static void WriteText(List<byte> o, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        WriteTypeHeader(o, 3, (ulong)b.Length);
        o.AddRange(b);
    }

    /// <summary>Writes a byte string.</summary>
    public static void WriteBytes(List<byte> o, ReadOnlySpan<byte> b)
    {
        WriteTypeHeader(o, 2, (ulong)b.Length);
        o.AddRange(b.ToArray());
    }

    /// <summary>Writes an unsigned integer.</summary>
    public static void WriteUInt(List<byte> o, ulong v) => WriteTypeHeader(o, 0, v);

    /// <summary>Writes a boolean.</summary>
    public static void WriteBool(List<byte> o, bool v) => o.Add(v ? (byte)0xF5 : (byte)0xF4);

    /// <summary>
    /// An argument below 24 fits in the low five bits of the initial byte. Otherwise 24, 25, 26 or
    /// 27 signals 1, 2, 4 or 8 big-endian bytes after it. For example, text of length 300 gives
    /// 0x79 0x01 0x2C, since 3&lt;&lt;5 is 0x60 and 0x60|25 is 0x79.
    /// </summary>
    private static void WriteTypeHeader(List<byte> o, int major, ulong val)
    {
        byte m = (byte)(major << 5);
        if (val < 24) { o.Add((byte)(m | val)); return; }
        if (val <= 0xFF) { o.Add((byte)(m | 24)); o.Add((byte)val); return; }
        if (val <= 0xFFFF) { o.Add((byte)(m | 25)); o.Add((byte)(val >> 8)); o.Add((byte)val); return; }
        if (val <= uint.MaxValue)
        {
            o.Add((byte)(m | 26));
            for (int i = 3; i >= 0; i--) o.Add((byte)(val >> (i * 8)));
            return;
        }
        o.Add((byte)(m | 27));
        for (int i = 7; i >= 0; i--) o.Add((byte)(val >> (i * 8)));
    }

    /// <summary>
    /// Decodes one CBOR value. Maps come back as Dictionary&lt;string,object?&gt;, arrays as List&lt;object?&gt;.
    /// Throws <see cref="FormatException"/> if the data is truncated or malformed.
    /// </summary>
    public static object? Decode(byte[] data)
    {
        int i = 0;
        try
        {
            return Read(data, ref i);
        }
        catch (InsufficientExecutionStackException e)
        {
            throw new FormatException("CBOR data is nested too deeply.", e);
        }
    }

    /// <summary>
    /// The remaining count is compared as a ulong, so a huge length taken from an 8-byte argument
    /// is rejected rather than overflowing int arithmetic. An index past the end is also rejected.
    /// </summary>
    private static void Need(byte[] d, int i, ulong n)
    {
        if (i < 0 || i > d.Length || (ulong)(d.Length - i) < n)
            throw new FormatException("Truncated CBOR data.");
    }

    /// <summary>
    /// Break is compared by reference, so no decoded value can equal it. It lets the
    /// indefinite-array loop tell the 0xFF terminator apart from a real item.
    /// </summary>
    private static readonly object Break = new();

    private static object? Read(byte[] d, ref int i)
    {
        // Deep nesting throws InsufficientExecutionStackException here, and Decode rethrows it as
        // a FormatException.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        Need(d, i, 1);
        byte ib = d[i];
        if (ib == 0xFF) { i++; return Break; }
        i++;
        int major = ib >> 5, ai = ib & 0x1F;
        // Only arrays and maps treat 31 as indefinite. For other majors, ReadLength maps 28–31 to
        // zero.
        bool indefinite = ai == 31 && (major == 4 || major == 5);
        ulong len = indefinite ? 0 : ReadLength(d, ref i, ai);

        switch (major)
        {
            case 0: return len;
            // Negative integers encode -1 minus the argument, so 0x20 decodes to -1 and 0x38 0x63
            // decodes to -100.
            case 1: return -1L - (long)len;
            // Need runs before the int casts, so a declared length longer than the data throws
            // instead of allocating or copying.
            case 2: { Need(d, i, len); var b = new byte[(int)len]; Array.Copy(d, i, b, 0, (int)len); i += (int)len; return b; }
            case 3: { Need(d, i, len); var s = Encoding.UTF8.GetString(d, i, (int)len); i += (int)len; return s; }
            case 4:
                var arr = new List<object?>();
                if (indefinite)
                {
                    while (true)
                    {
                        var it = Read(d, ref i);
                        if (it == Break) break;
                        arr.Add(it);
                    }
                }
                else for (ulong k = 0; k < len; k++) arr.Add(Read(d, ref i));
                return arr;
            case 5:
                var map = new Dictionary<string, object?>();
                if (indefinite)
                {
                    while (true)
                    {
                        Need(d, i, 1);
                        // Maps look for the terminator before reading a key, so Break can never
                        // become a key or a value.
                        if (d[i] == 0xFF) { i++; break; }
                        // Keys are turned into strings, and a null key becomes "". A repeated key
                        // overwrites the earlier value.
                        var key = Read(d, ref i)?.ToString() ?? "";
                        map[key] = Read(d, ref i);
                    }
                }
                else for (ulong k = 0; k < len; k++)
                {
                    var key = Read(d, ref i)?.ToString() ?? "";
                    map[key] = Read(d, ref i);
                }
                return map;
            case 7:
                // Only 20 and 21 give booleans; every other simple or float value yields null,
                // though its argument bytes were already consumed.
                return ai switch { 20 => false, 21 => true, 22 => null, _ => null };
        }
        // Major type 6 ends up here and returns null after its argument has been read.
        return null;
    }

    private static ulong ReadLength(byte[] d, ref int i, int ai)
    {
        if (ai < 24) return (ulong)ai;
        if (ai == 24) { Need(d, i, 1); return d[i++]; }
        if (ai == 25) { Need(d, i, 2); ulong v = (ulong)(d[i] << 8 | d[i + 1]); i += 2; return v; }
        if (ai == 26) { Need(d, i, 4); ulong v = 0; for (int k = 0; k < 4; k++) v = v << 8 | d[i++]; return v; }
        if (ai == 27) { Need(d, i, 8); ulong v = 0; for (int k = 0; k < 8; k++) v = v << 8 | d[i++]; return v; }
        return 0;
    }
}
