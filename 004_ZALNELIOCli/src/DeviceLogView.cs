namespace ZALNELIO.Cli;

using Spectre.Console;
using Spectre.Console.Rendering;

/// <summary>The styled console view of the device log; <see cref="DeviceLogFormatter"/> is the same view plain.</summary>
internal static class DeviceLogView
{
    private static readonly Style Dim = new(Color.Grey);

    /// <summary>Writes the records to <paramref name="console"/>: columns aligned once over all
    /// rows (as a plain table would - contents stay ragged), sections per boot and markers divided.</summary>
    public static void Write(IAnsiConsole console, DeviceLogReadResult result)
    {
        var columns = DeviceLogFormatter.Columns.Of(result.Records);
        Grid? rows = null;
        uint? boot = null;
        var first = true;

        foreach (var record in result.Records)
        {
            // Boot starts null, so the first record always counts as a new boot and opens the
            // first section.
            var newBoot = record.BootEpoch != boot;
            if (newBoot || record.SkippedBefore)
            {
                // Rows gathered so far are written before any rule, so a rule never lands inside a
                // grid.
                Flush(console, ref rows);
                // A blank line separates sections, but none precedes the very first one.
                if (!first) console.WriteLine();
            }

            // The skip marker goes before the boot rule, so a gap at a boot change appears above
            // the new boot's heading.
            if (record.SkippedBefore)
                console.Write(new Rule("[yellow]records skipped[/]").LeftJustified().RuleStyle("yellow"));

            if (newBoot)
            {
                boot = record.BootEpoch;
                console.Write(BootRule(record.BootEpoch, result.BootEpoch));
            }

            // Every grid gets the same fixed widths from all records, so columns line up across
            // sections that are rendered separately.
            rows ??= NewGrid(columns);
            // The prefix is fixed width, so the content - spaces intact - aligns down the column.
            rows.AddRow(
                new Text(DeviceLogFormatter.SeqField(record), Dim),
                new Text(DeviceLogFormatter.UptimeField(record), Dim),
                Content(record));
            first = false;
        }

        // The last section's rows are still pending after the loop; without this they would never
        // be written.
        Flush(console, ref rows);
    }

    private static Rule BootRule(uint epoch, uint currentEpoch)
    {
        var name = $"[bold]{Markup.Escape(DeviceLogFormatter.BootName(epoch))}[/]";
        if (epoch == currentEpoch) name += " [green](current)[/]";
        return new Rule(name).LeftJustified().RuleStyle("grey");
    }

    private static Grid NewGrid(DeviceLogFormatter.Columns columns) =>
        new Grid().AddColumn(new GridColumn().NoWrap().Width(columns.Seq).PadRight(2))
                  .AddColumn(new GridColumn().NoWrap().Width(columns.Uptime).RightAligned().PadRight(2))
                  .AddColumn(new GridColumn().PadRight(0));

    private static void Flush(IAnsiConsole console, ref Grid? rows)
    {
        if (rows is null) return;
        console.Write(rows);
        rows = null;
    }

    private static IRenderable Content(DeviceLogRecord record)
    {
        var content = DeviceLogFormatter.Content(record);
        // A paragraph takes the text as it is, without markup parsing, so brackets like [3] stay.
        var body = new Paragraph(content, StyleOf(record, content));
        // Appended with its own style, so the marker shows yellow even on a dimmed or red line.
        if (record.Incomplete) body.Append(" [incomplete]", new Style(Color.Yellow));
        return body;
    }

    /// <summary>Highlights the events that mark critical spots, keeping the rest in the plain console's colours.</summary>
    internal static Style StyleOf(DeviceLogRecord record, string content)
    {
        if (!record.IsText) return Dim;
        // Ordinal prefix checks are case-sensitive; the most severe match is tested first, and
        // lines with no match keep plain colours.
        if (content.StartsWith("ZALNELIO FAULT", StringComparison.Ordinal))
            return new Style(Color.Red, decoration: Decoration.Bold);
        if (content.StartsWith("ZALNELIO ERR", StringComparison.Ordinal))
            return new Style(Color.Red);
        if (content.StartsWith("ZALNELIO RESET", StringComparison.Ordinal))
            return new Style(Color.Yellow);
        if (content.StartsWith("ZALNELIO DFU", StringComparison.Ordinal))
            return new Style(Color.Aqua);
        if (content.StartsWith("ZALNELIO SEC", StringComparison.Ordinal))
            return new Style(Color.Fuchsia);
        return Style.Plain;
    }
}
