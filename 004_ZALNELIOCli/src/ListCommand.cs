/*
 * Finds the attached devices through the resolver and reports them as one indented JSON document
 * on standard output or as a table on standard error. Both forms number devices from 1 in resolver
 * order, and finding none still exits with Success.
 */
using Spectre.Console;

namespace ZALNELIO.Cli;

internal static class ListCommand
{
    public static ExitCode Run(DeviceResolver resolver, bool json)
    {
        var devices = resolver.All();

        // The JSON branch returns before the empty check, so with no devices it prints an empty
        // devices array and no hint.
        if (json)
        {
            // A null Variant gives "unavailable" here, while the table shows "unknown".
            System.Console.Out.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    devices = devices.Select((d, i) => new
                    {
                        index = i + 1,
                        connection = d.Handle,
                        d.ProductIdentity,
                        firmware = d.Variant,
                        firmwareFromProductId = d.Variant is null ? "unavailable" : "derived",
                        ports = d.SmpPortName,
                        operationsPort = d.CommandPortName,
                        parent = d.ParentInstanceId,
                    }),
                },
                JsonOutput.Options));
            return ExitCode.Success;
        }

        if (devices.Count == 0)
        {
            CliAnsiConsole.Info("No ZALNELIO device is attached.");
            CliAnsiConsole.Hint(
                "Connect the device's own USB cable — a debug probe is not enough.");
            return ExitCode.Success;
        }

        var table = new Table().Border(TableBorder.Rounded);
        table.AddColumn("#");
        table.AddColumn("Firmware");
        table.AddColumn("Product");
        table.AddColumn("Ports");
        table.AddColumn("Handle");

        for (var i = 0; i < devices.Count; i++)
        {
            var d = devices[i];
            // Every cell is escaped so square brackets in names are not read as Spectre markup.
            // Ports lists every interface's port name, unlike the two named ports in JSON.
            table.AddRow(
                (i + 1).ToString(),
                Markup.Escape(d.Variant ?? "unknown"),
                Markup.Escape(d.ProductIdentity),
                Markup.Escape(string.Join(" ", d.Interfaces.Select(x => x.PortName))),
                Markup.Escape(d.Handle));
        }

        CliAnsiConsole.Stderr.Write(table);
        CliAnsiConsole.Hint(
            "Firmware is derived from the USB product ID. Run 'zalnelio info' for the rest.");
        return ExitCode.Success;
    }
}
