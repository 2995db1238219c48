namespace ZALNELIO.Cli;

// <summary>
// Turns what <c>device-log</c> read into lines that stand on their own: the sequence, the boot, the uptime,
// then the content.
// </summary>
internal static class DeviceLogFormatter
{
    // <summary>every line <paramref name="result"/> prints, each grouped under a title line naming the boot at the top</summary>
    public static IEnumerable<string> Lines(DeviceLogReadResult result)
    {
        // Widths come from every record first, so each line of the run pads to the same columns.
        var columns = Columns.Of(result.Records);
        // Null matches no epoch, so the first record always opens a boot group.
        uint? epoch = null;
        var first = true;

        foreach (var record in result.Records)
        {
            // A record whose boot differs from the previous one opens a new group, even when an
            // earlier boot comes back later in the list.
            var newBoot = record.BootEpoch != epoch;

            // A blank line never separates the first group from the summary above it.
            if ((newBoot || record.SkippedBefore) && !first)
            {
                yield return string.Empty;
            }

            if (record.SkippedBefore)
            {
                // The skipped marker goes above the boot title, so a gap that is also a boot
                // change shows the gap first.
                yield return "--- records skipped ---";
            }

            if (newBoot)
            {
                epoch = record.BootEpoch;
                yield return $"--- {BootTitle(record.BootEpoch, result.BootEpoch)} ---";
            }

            yield return Line(record, columns);
            // Only set after a line is yielded, so a blank line never comes before the first
            // group.
            first = false;
        }
    }

    // <summary>one record, with its boot</summary>
    // <remarks>A single line carries no alignment of its own, so a consumer that joins several formats them itself.</remarks>
    public static string Line(DeviceLogRecord record) => Line(record, default);

    // <summary>one record with its columns padded to <paramref name="columns"/>'s width</summary>
    public static string Line(DeviceLogRecord record, Columns columns) =>
        $"{SeqField(record).PadRight(columns.Seq)}  {BootField(record).PadRight(columns.Boot)}  " +
        $"{UptimeField(record).PadLeft(columns.Uptime)}  {Content(record)}" +
        (record.Incomplete ? " [incomplete]" : string.Empty);

    /// <summary>
    /// The "#" and "+" prefixes count toward the column widths measured in Columns.Of.
    /// </summary>
    public static string SeqField(DeviceLogRecord record) => $"#{record.Seq}";
    public static string UptimeField(DeviceLogRecord record) => "+" + Uptime(record.UptimeMs);
    private static string BootField(DeviceLogRecord record) => BootName(record.BootEpoch);

    // <summary>the name a boot is known by, on a line and above one</summary>
    public static string BootName(uint epoch) => "boot " + Epoch(epoch);

    // <summary>the title above a boot's records, saying which one is running</summary>
    public static string BootTitle(uint epoch, uint currentEpoch) =>
        epoch == currentEpoch ? BootName(epoch) + " (current)" : BootName(epoch);

    // <summary>what a record is, as far as which can be read: the text it carries, or its bytes where it is not text</summary>
    public static string Content(DeviceLogRecord record) =>
        record.Text ?? $"[binary {record.Bytes.Length} B] {Convert.ToHexStringLower(record.Bytes)}";

    // <summary>the uptime share of a record's head, in an hours:minutes:seconds.milliseconds form that sorts as the time does</summary>
    public static string Uptime(ulong ms)
    {
        // Hours are not wrapped at 24 and only grow in digits: 90061001 ms gives "25:01:01.001".
        var hours = ms / 3_600_000;
        var minutes = ms / 60_000 % 60;
        var seconds = ms / 1000 % 60;
        // Minutes, seconds and milliseconds are zero-padded to fixed widths; an hour count with
        // more digits still pads left against the widest in the run.
        return $"{hours}:{minutes:00}:{seconds:00}.{ms % 1000:000}";
    }

    // <remarks>An epoch of 0 is shown as "?".</remarks>
    private static string Epoch(uint epoch) => epoch == 0 ? "?" : epoch.ToString();

    // <summary>the lines of <paramref name="result"/>, each on its own line</summary>
    public static string Text(DeviceLogReadResult result)
    {
        var sb = new System.Text.StringBuilder();

        foreach (var line in Lines(result))
        {
            // Always '\n', whatever the platform's line ending, so the saved document is the same
            // everywhere.
            sb.Append(line).Append('\n');
        }

        return sb.ToString();
    }

    // <summary>the saved document: when the read was made, what it found and which records were read, then the records</summary>
    public static string Document(DeviceLogReadResult result, DateTimeOffset readAt)
    {
        var sb = new System.Text.StringBuilder()
            .Append("ZALNELIO device log, read ").Append(readAt.ToString("yyyy-MM-dd HH:mm:ss zzz")).Append('\n')
            .Append(ReadSummary(result));

        // The incomplete note goes on the summary line itself, after a space.
        if (IncompleteNote(result) is { } incomplete)
        {
            sb.Append(' ').Append(incomplete);
        }

        sb.Append('\n');

        // An empty read leaves the document as the title and summary alone, with no trailing blank
        // line.
        if (result.Records.Count > 0)
        {
            sb.Append('\n').Append(Text(result));
        }

        return sb.ToString();
    }

    // <summary>what the device said there was, and what was read of it</summary>
    public static string ReadSummary(DeviceLogReadResult result) => result.Count == 0
        ? "The device log is empty."
        : $"Read {result.Records.Count} of {result.Count} stored record(s), " +
          $"seq {result.OldestSeq}..{result.NewestSeq}. The device is in boot {result.BootEpoch}.";

    // <summary>a note on the records evicted mid-read, or <c>null</c> when there were none</summary>
    public static string? IncompleteNote(DeviceLogReadResult result)
    {
        var evicted = result.Records.Count(r => r.Incomplete);
        return evicted == 0
            ? null
            : $"{evicted} record(s) were evicted while being read and are incomplete.";
    }

    // <summary>The width of each of the line's three fixed columns.</summary>
    /// <remarks>Padding lines to these makes a run of them read as a table.</remarks>
    public readonly record struct Columns(int Seq, int Boot, int Uptime)
    {
        /// <summary>
        /// Each column takes its widest field, so one record with a five-digit seq widens every
        /// line's seq column; with no records all widths stay 0.
        /// </summary>
        public static Columns Of(IEnumerable<DeviceLogRecord> records)
        {
            var columns = default(Columns);

            foreach (var record in records)
            {
                columns = new Columns(
                    Math.Max(columns.Seq, SeqField(record).Length),
                    Math.Max(columns.Boot, BootField(record).Length),
                    Math.Max(columns.Uptime, UptimeField(record).Length));
            }

            return columns;
        }
    }
}
