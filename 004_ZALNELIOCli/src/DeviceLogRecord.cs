namespace ZALNELIO.Cli;

using System.Text;

/// <summary>One log record: the full byte sequence that was written to the store.</summary>
internal sealed record DeviceLogRecord(
    uint Seq,
    uint BootEpoch,
    ulong UptimeMs,
    int TotalLength,    // full length as written - may exceed what was returned
    byte[] Bytes,
    bool SkippedBefore)
{
    /// <summary>The payload arrived shorter than it was written.</summary>
    public bool Incomplete => Bytes.Length < TotalLength;

    /// <summary>The payload decodes as text.</summary>
    public bool IsText => Text is not null;

    /// <summary>The payload decodes as text, safe to print as a line.</summary>
    /// <remarks>Trailing newlines are set aside: they end the last <i>displayed</i> line,
    /// not insert blank ones. <see cref="UTF8Encoding"/>'s constructor - not its
    /// <c>GetString</c> default - is what makes malformed input throw: printing lossy
    /// replacement characters instead would hide that the payload is not text.</remarks>
    public string? Text
    {
        // Decoded afresh on every read; IsText and each caller pay the full strict decode and
        // control-character scan again.
        get
        {
            var end = Bytes.Length;
            // Only a trailing run of CR or LF is trimmed; a newline inside the payload stays and
            // later counts as a control character, so the record reads as binary.
            while (end > 0 && Bytes[end - 1] is (byte)'\n' or (byte)'\r')
                end--;
            try
            {
                var text = StrictUtf8.GetString(Bytes, 0, end);
                // Any other control character marks it binary, not text.
                return text.Any(c => c != '\t' && char.IsControl(c)) ? null : text;
            }
            catch (DecoderFallbackException)
            {
                // Malformed UTF-8 gives null rather than a lossy string, so the record is dimmed
                // as binary.
                return null;
            }
        }
    }

    /// <summary>
    /// No preamble is emitted, and invalid bytes throw instead of becoming replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
}

/// <summary>Result of reading the device log.</summary>
internal sealed record DeviceLogReadResult(
    uint Count,
    uint OldestSeq,
    uint NewestSeq,
    uint BootEpoch,
    IReadOnlyList<DeviceLogRecord> Records);
