/*
 * Asks the inspector once for the device's description, then either writes one JSON object to
 * standard output or draws Spectre tables on standard error. Each firmware fact carries its
 * source. JSON writes that source as a lowercase word, and the tables show it as a colour-coded
 * note. The image-slot table appears only when the device reported image state; otherwise a hint
 * explains why it is missing. Both output paths return success.
 */
using System.Text.Json;
using ZALNELIO.FwUpdate;
using Spectre.Console;

namespace ZALNELIO.Cli;

/// <summary>
/// <c>zalnelio info</c> — describes a connected device: its firmware facts, each with where it came from,
/// the host-side handle and ports, and the image slots if the device reported them. Prints tables,
/// or a single JSON object when asked.
/// </summary>
internal static class InfoCommand
{
    public static async Task<ExitCode> RunAsync(UsbDeviceInfo device, DeviceInspector inspector, bool json, CancellationToken cancellationToken)
    {
        // The description is awaited before the branch, so JSON and table output come from the
        // same single query, and cancellation reaches the inspector.
        var description = await inspector.DescribeAsync(device, cancellationToken).ConfigureAwait(false);

        if (json)
        {
            // JSON goes to standard output while the tables go to standard error, so in JSON mode
            // standard output holds only this object. If ImageState is null, the null-conditional
            // makes images null rather than an empty list.
            Console.Out.WriteLine(JsonSerializer.Serialize(new
            {
                handle = device.Handle,
                productIdentity = device.ProductIdentity,
                parentInstanceId = device.ParentInstanceId,
                smpPort = device.SmpPortName,
                commandPort = device.CommandPortName,
                variant = Fact(description.Variant),
                version = Fact(description.Version),
                serial = Fact(description.Serial),
                model = Fact(description.ModelCode),
                provisioned = Fact(description.Provisioned),
                epoch = Fact(description.DeviceEpoch),
                identitySigned = description.IdentityAttested,
                images = description.ImageState?.Slots.Select(s => new { image = s.Image, slot = s.Slot,
                    version = s.Version, hash = s.HashHex, active = s.Active, confirmed = s.Confirmed,
                    pending = s.Pending, bootable = s.Bootable })
            }, JsonOutput.Options));
            // The JSON path returns here, so the missing-slots hint below is never printed in JSON
            // mode.
            return ExitCode.Success;
        }

        var devices = new Table().Border(TableBorder.Rounded);
        devices.AddColumn("Fact");
        devices.AddColumn("Value");
        devices.AddColumn("Where it came from");
        AddRow(devices, "Firmware", description.Variant);
        AddRow(devices, "Version", description.Version);
        AddRow(devices, "Serial number", description.Serial);
        AddRow(devices, "Model code", description.ModelCode);
        AddRow(devices, "Provisioned", description.Provisioned);
        AddRow(devices, "Device epoch", description.DeviceEpoch);
        // IdentityAttested is a nullable bool, and a null value leaves this row out entirely
        // rather than showing "no".
        if (description.IdentityAttested is { } signed)
            devices.AddRow("Identity signed", signed ? "yes" : "no",
                signed ? "[green]the device signed what it said[/]" : "[yellow]the device holds no identity key[/]");
        devices.AddRow("Handle", Markup.Escape(device.Handle), "[grey]this host[/]");
        // The port names of all interfaces are joined with single spaces and escaped, so a bracket
        // in a name cannot break the markup.
        devices.AddRow("Ports", Markup.Escape(string.Join(" ", device.Interfaces.Select(i => i.PortName))), "[grey]this host[/]");
        CliAnsiConsole.Stderr.Write(devices);

        if (description.ImageState is { } images)
        {
            var table = new Table().Border(TableBorder.Rounded).Title("Image slots");
            table.AddColumn("Slot");
            table.AddColumn("Version");
            table.AddColumn("Hash");
            table.AddColumn("Flags");
            foreach (var slot in images.Slots)
            {
                // Bootable is reported only when it is false, so an active, confirmed, bootable
                // slot shows "active, confirmed".
                var flags = new List<string>();
                if (slot.Active) flags.Add("active");
                if (slot.Confirmed) flags.Add("confirmed");
                if (slot.Pending) flags.Add("pending");
                if (!slot.Bootable) flags.Add("not bootable");
                // The hash is cut to at most 16 characters. A 64-character hex string shows its
                // first 16, and a 10-character one shows all 10; Math.Min keeps the range from
                // running past the end.
                table.AddRow(slot.Slot.ToString(), Markup.Escape(slot.Version),
                    Markup.Escape(slot.HashHex[..Math.Min(16, slot.HashHex.Length)]), Markup.Escape(string.Join(", ", flags)));
            }
            CliAnsiConsole.Stderr.Write(table);
        }
        else
        {
            // This hint goes through the CLI console helper and is shown only on the table path.
            CliAnsiConsole.Hint("The device did not answer an image-state request, so no slots are shown.");
        }
        return ExitCode.Success;
    }

    /// <summary>
    /// A fact with no value shows a grey dash, but its source note is still coloured; when HasValue
    /// is true, Value is taken as non-null.
    /// </summary>
    private static void AddRow(Table table, string name, DeviceFact fact) =>
        table.AddRow(Markup.Escape(name), fact.HasValue ? Markup.Escape(fact.Value!) : "[grey]—[/]", Colour(fact));

    /// <summary>
    /// Device-stated facts are green, derived or assumed ones yellow, and any other
    /// source grey; the note is escaped because it is shown as markup.
    /// </summary>
    private static string Colour(DeviceFact fact) => fact.Source switch
    {
        FactSource.Stated => $"[green]{Markup.Escape(fact.SourceNote)}[/]",
        FactSource.Derived => $"[yellow]{Markup.Escape(fact.SourceNote)}[/]",
        FactSource.Assumed => $"[yellow]{Markup.Escape(fact.SourceNote)}[/]",
        _ => $"[grey]{Markup.Escape(fact.SourceNote)}[/]"
    };

    /// <summary>
    /// The source is written lowercase in JSON, so "Stated" becomes "stated".
    /// </summary>
    private static object Fact(DeviceFact fact) => new { value = fact.Value, source = fact.Source.ToString().ToLowerInvariant() };
}
