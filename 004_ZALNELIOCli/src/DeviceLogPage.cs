/*
 * Parses one page of the device log from raw bytes: an 18-byte little-endian header, then a run of
 * entries, each a 22-byte header followed by the chunk bytes it names. Parse walks the entries in
 * order and checks each one against the bytes left on the page and against its record's total
 * length. It copies every chunk out of the input span, so the entries outlive the buffer they were
 * read from. The page header fields are read only once every entry has passed.
 */
using System.Buffers.Binary;

namespace ZALNELIO.Cli;

// <summary>One read of the device's log: the page layout this tool expects.</summary>
internal sealed class DeviceLogPage
{
    // <summary>The layout version this tool reads.</summary>
    // <remarks>A changed layout is a changed tool, not something it should parse slightly wrongly.</remarks>
    public const byte Version = 1;

    /// <summary>
    /// Header layout: byte 0 is the version and byte 1 the flags, then count, oldest seq, newest
    /// seq and boot epoch as little-endian uint32s at offsets 2, 6, 10 and 14.
    /// </summary>
    public const int HeaderLength = 18;
    /// <summary>
    /// Entry header layout: seq at 0, boot epoch at 4, uptime in ms (uint64) at 8, then total
    /// length, chunk offset and chunk length as uint16s at 16, 18 and 20.
    /// </summary>
    public const int EntryHeaderLength = 22;

    private const byte FlagEnd = 1;
    private const byte FlagSkipped = 2;

    public bool End { get; private init; }
    public bool Skipped { get; private init; }
    public uint Count { get; private init; }
    public uint OldestSeq { get; private init; }
    public uint NewestSeq { get; private init; }
    public uint BootEpoch { get; private init; }
    public IReadOnlyList<DeviceLogEntry> Entries { get; private init; } = [];

    // <exception cref="FormatException">When the page is not this layout.</exception>
    public static DeviceLogPage Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength)
        {
            throw new FormatException($"A log page is at least {HeaderLength} bytes; this one is {data.Length}.");
        }

        if (data[0] != Version)
        {
            throw new FormatException($"Log page layout {data[0]} is not one this tool knows (it reads {Version}).");
        }

        var entries = new List<DeviceLogEntry>();
        var offset = HeaderLength;

        // Entries must fill the rest of the page exactly, because trailing bytes too short for a
        // header throw rather than being ignored.
        while (offset < data.Length)
        {
            if (data.Length - offset < EntryHeaderLength)
            {
                throw new FormatException($"A log entry header at byte {offset} is cut short.");
            }

            var header = data.Slice(offset, EntryHeaderLength);
            var totalLength = BinaryPrimitives.ReadUInt16LittleEndian(header[16..]);
            var chunkOffset = BinaryPrimitives.ReadUInt16LittleEndian(header[18..]);
            var chunkLength = BinaryPrimitives.ReadUInt16LittleEndian(header[20..]);
            offset += EntryHeaderLength;

            // Rejects an empty chunk, and one that runs past the page's end. For example, 10 bytes
            // left with a chunkLength of 12 fails.
            if (chunkLength == 0 || data.Length - offset < chunkLength)
            {
                throw new FormatException($"A log entry at byte {offset - EntryHeaderLength} claims {chunkLength} bytes.");
            }

            // The ushorts are added as ints, so the sum cannot wrap. For example, offset 100 plus
            // length 50 in a 120-byte record fails.
            if (chunkOffset + chunkLength > totalLength)
            {
                throw new FormatException($"A log entry claims bytes {chunkOffset}..{chunkOffset + chunkLength} of a {totalLength}-byte record.");
            }

            entries.Add(new DeviceLogEntry(
                BinaryPrimitives.ReadUInt32LittleEndian(header),
                BinaryPrimitives.ReadUInt32LittleEndian(header[4..]),
                BinaryPrimitives.ReadUInt64LittleEndian(header[8..]),
                totalLength,
                chunkOffset,
                data.Slice(offset, chunkLength).ToArray()));
            offset += chunkLength;
        }

        return new DeviceLogPage
        {
            End = (data[1] & FlagEnd) != 0,
            Skipped = (data[1] & FlagSkipped) != 0,
            Count = BinaryPrimitives.ReadUInt32LittleEndian(data[2..]),
            OldestSeq = BinaryPrimitives.ReadUInt32LittleEndian(data[6..]),
            NewestSeq = BinaryPrimitives.ReadUInt32LittleEndian(data[10..]),
            BootEpoch = BinaryPrimitives.ReadUInt32LittleEndian(data[14..]),
            Entries = entries,
        };
    }
}
