/*
 * Reads the whole log, or only its last N records, by fetching pages through the supplied
 * function, which is keyed by sequence number and byte offset within a record. Each page's entries
 * are stitched into records: a chunk that continues the pending record is appended to it, and
 * anything else closes that record as it stands. The next request starts right after the page's
 * last chunk, and it must move strictly forward or the read fails. A skipped flag on any page is
 * carried onto the next record that starts.
 */
namespace ZALNELIO.Cli;

// <summary>Reads the device's log one page at a time, stitching chunks back into records.</summary>
internal sealed class DeviceLogReader
{
    /// <summary>
    /// This is the sequence for the first fetch when only a tail is wanted, and only that page's
    /// header counts are used.
    /// </summary>
    private const uint PastTheEnd = uint.MaxValue;

    private readonly Func<uint, ushort, byte[]> _fetchPage;

    public DeviceLogReader(Func<uint, ushort, byte[]> fetchPage) => _fetchPage = fetchPage;

    // <param name="last">When set, only the most recent this many records (still earliest first); otherwise the whole log.</param>
    // <param name="progress">Reported after each page.</param>
    public DeviceLogReadResult Read(int? last, IProgress<DeviceLogProgress>? progress, CancellationToken cancellationToken)
    {
        uint fromSeq = 0;
        ushort fromOffset = 0;
        int recordsExpected = 0;

        if (last is { } tail)
        {
            var all = DeviceLogPage.Parse(_fetchPage(PastTheEnd, 0));

            if (all.Count == 0 || tail <= 0)
            {
                return new DeviceLogReadResult(all.Count, all.OldestSeq, all.NewestSeq, all.BootEpoch, []);
            }

            // For example, with oldest 10, newest 50 and a tail of 5, 41 stored is more than 5, so
            // the read starts at 46. With a tail of 100 it starts at 10.
            fromSeq = all.NewestSeq - all.OldestSeq + 1 <= (uint)tail ? all.OldestSeq : all.NewestSeq - (uint)tail + 1;
            recordsExpected = tail;
        }

        var records = new List<DeviceLogRecord>();
        Builder? pending = null;
        // The flag accumulates across pages until a record head arrives, then it resets.
        var skippedBefore = false;
        DeviceLogPage page;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            page = DeviceLogPage.Parse(_fetchPage(fromSeq, fromOffset));
            skippedBefore |= page.Skipped;

            foreach (var entry in page.Entries)
            {
                // A chunk from a different record, or one that is not at the pending length,
                // closes the pending record short of its total.
                if (pending != null && (entry.Seq != pending.Seq || entry.ChunkOffset != pending.Length))
                {
                    records.Add(pending.Build());
                    pending = null;
                }

                if (pending == null)
                {
                    // A mid-record chunk with nothing pending has lost its head, so it is dropped.
                    if (entry.ChunkOffset != 0)
                    {
                        continue;
                    }

                    pending = new Builder(entry, skippedBefore);
                    skippedBefore = false;
                }
                else
                {
                    pending.Append(entry.Bytes);
                }

                if (entry.EndsRecord)
                {
                    records.Add(pending.Build());
                    pending = null;
                }
            }

            if (last is null)
            {
                recordsExpected = (int)page.Count;
            }

            // Max keeps the reported total from falling below what has already been read.
            progress?.Report(new DeviceLogProgress(records.Count, Math.Max(recordsExpected, records.Count)));

            if (page.End)
            {
                break;
            }

            if (page.Entries.Count == 0)
            {
                // An empty page that is not the end gives nowhere to pick up from; reading on would loop forever.
                throw new FormatException("The device returned a page with no records that is not the end of the log.");
            }

            var lastEntry = page.Entries[^1];
            uint nextSeq;
            ushort nextOffset;

            // For example, if the last chunk is seq 7 with 300 of 500 bytes, the next fetch is (7,
            // 300). If that chunk ends the record, the next fetch is (8, 0).
            if (lastEntry.EndsRecord)
            {
                nextSeq = lastEntry.Seq + 1;
                nextOffset = 0;
            }
            else
            {
                nextSeq = lastEntry.Seq;
                nextOffset = (ushort)(lastEntry.ChunkOffset + lastEntry.Bytes.Length);
            }

            // Requiring a strictly later position stops a device that repeats a page from looping
            // the read forever.
            if (nextSeq < fromSeq || nextSeq == fromSeq && nextOffset <= fromOffset)
            {
                throw new FormatException($"The device's log page went backwards, to record {nextSeq}.");
            }

            fromSeq = nextSeq;
            fromOffset = nextOffset;
        }

        // A record still pending at the end of the log is kept, even though it falls short of its
        // total length.
        if (pending != null)
        {
            records.Add(pending.Build());
        }

        return new DeviceLogReadResult(page.Count, page.OldestSeq, page.NewestSeq, page.BootEpoch, records);
    }

    // <summary>A record being put together from its chunks, starting at its head.</summary>
    private sealed class Builder
    {
        private readonly DeviceLogEntry _first;
        private readonly bool _skippedBefore;
        /// <summary>
        /// This starts with the head chunk's bytes, and continuation chunks are appended in order.
        /// </summary>
        private readonly List<byte> _bytes;

        public Builder(DeviceLogEntry first, bool skippedBefore)
        {
            _first = first;
            _skippedBefore = skippedBefore;
            _bytes = _first.Bytes.ToList();
        }

        public uint Seq => _first.Seq;

        public int Length => _bytes.Count;

        public void Append(byte[] bytes) => _bytes.AddRange(bytes);

        public DeviceLogRecord Build() =>
            new DeviceLogRecord(_first.Seq, _first.BootEpoch, _first.UptimeMs, _first.TotalLength, _bytes.ToArray(), _skippedBefore);
    }
}
