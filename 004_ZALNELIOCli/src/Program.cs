/*
 * Entry point of a USB-only command-line tool for updating, inspecting and reading logs from
 * attached devices. Main parses the arguments and prints the usage text on a parse error or for
 * help. Otherwise it runs one command, or a menu loop when no verb was given and the session is
 * interactive. Ctrl+C is turned into a cancellation token that flows into every command.
 * Exceptions are mapped to the documented exit codes, both in Main and, for device and CLI
 * failures, inside the menu so that one failed command does not close it.
 */
using ZALNELIO.FwUpdate;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;

namespace ZALNELIO.Cli;

internal static class Program
{
    /// <summary>
    /// Printed to stderr for help, after a parse error, and when no verb is given without an
    /// interactive console; the exit codes listed at the end must stay in step with the ExitCode
    /// enum.
    /// </summary>
    private const string Usage =
        "zalnelio — USB-only command line for ZALNELIO devices.\r\n\r\n" +
        "COMMANDS\r\n" +
        "  list                    every attached device, one row per device\r\n" +
        "  info                    everything a device will say over USB\r\n" +
        "  update [<file>]         bring a device up to date, as what it already is\r\n" +
        "  change-role [<file>]    make a device the other product\r\n" +
        "  log                     the device's stored log, oldest record first\r\n" +
        "  log --follow            the live log of a beta image, as it is written\r\n" +
        "  help                    this text\r\n\r\n" +
        "The two install commands are separate on purpose. 'update' offers only firmware of the variant\r\n" +
        "the device is already running and refuses anything else; 'change-role' offers only the other\r\n" +
        "variant. Neither can do the other's job, so neither needs a flag to say which was meant.\r\n\r\n" +
        "'log' reads the records the device keeps across resets: faults, unexpected resets, error lines,\r\n" +
        "firmware-update and power events. It needs no PIN and changes nothing on the device. A boot\r\n" +
        "boundary is marked before the first record of each boot; times are since that boot began.\r\n\r\n" +
        "'log --follow' reads the live log port of a beta image, key or dongle: the same lines as RTT. It\r\n" +
        "prints what the device's buffer holds, then each new line as it arrives, and picks the port up\r\n" +
        "again after a reset. Esc or Ctrl+C stops it. A release image has no live log port.\r\n\r\n" +
        "OPTIONS\r\n" +
        "  --device <handle|n>     which device, when more than one is attached\r\n" +
        "  --latest                take the newest published build without asking\r\n" +
        "  --version <v>           take this published version\r\n" +
        "  --model <code>          model code the catalog is scoped by (default ZALNELIO0)\r\n" +
        "  --variant <SECKEY|DONGLE>\r\n" +
        "                          say which firmware a local image file is, when it carries no metadata\r\n" +
        "  --to <SECKEY|DONGLE>    target of a role change; redundant while there are two variants\r\n" +
        "  --yes                   answer the role-change confirmation\r\n" +
        "  --last <n>              'log': only the newest n records\r\n" +
        "  --output <file>         'log': write the log to a file instead of stdout; with --follow, as well\r\n" +
        "  --follow                'log': follow the live log port instead of reading the stored log\r\n" +
        "  --json                  machine-readable result on stdout\r\n" +
        "  --no-interactive        never prompt\r\n\r\n" +
        "Every prompt has an option that answers it, so a script never needs a console and a person never\r\n" +
        "needs the options.\r\n\r\n" +
        "EXIT CODES\r\n" +
        "  0 success   1 the device refused   2 usage   3 environment   4 installed but unconfirmed\r\n" +
        "  5 a defect in this tool";

    private static async Task<int> Main(string[] args)
    {
        // A parse error prints the error, a blank line and the usage text, and exits with 2 before
        // any device is touched.
        var cli = CommandLine.Parse(args);
        if (cli.Error is not null)
        {
            CliAnsiConsole.Error(cli.Error);
            CliAnsiConsole.Stderr.WriteLine();
            CliAnsiConsole.Stderr.WriteLine(Usage);
            return (int)ExitCode.Usage;
        }
        if (cli.Verb == Verb.Help)
        {
            CliAnsiConsole.Stderr.WriteLine(Usage);
            return (int)ExitCode.Success;
        }

        // Decided once from the parsed options, so the same prompting rules hold for every command
        // of the run, including each pass of the menu.
        var interaction = Interaction.Decide(cli);
        using (var cancellation = new CancellationTokenSource())
        {
            // Ctrl+C should not kill a flash midway; it cancels, and the flashing code's own rules
            // apply to what that means.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
            try
            {
                return (int)await RunAsync(cli, interaction, cancellation.Token).ConfigureAwait(false);
            }
            catch (CliFailure failure)
            {
                // A CliFailure carries its own exit code, which may even be Success; Report
                // decides what is printed.
                return (int)Report(failure);
            }
            catch (OperationCanceledException)
            {
                CliAnsiConsole.Error("Cancelled.");
                // A cancelled run exits with the usage code 2, not with a device failure.
                return (int)ExitCode.Usage;
            }
            catch (SmpException exception)
            {
                CliAnsiConsole.Error(exception.Message);
                // A device-reported failure maps to exit code 1 when it reaches Main rather than
                // being caught in the menu.
                return (int)ExitCode.DeviceFailure;
            }
            catch (Exception exception)
            {
                CliAnsiConsole.Error(exception.GetType().Name + ": " + exception.Message);
                CliAnsiConsole.Hint("That is a defect in this tool, not a device problem.");
                // Anything not caught above counts as a defect in the tool itself and exits with
                // 5.
                return (int)ExitCode.InternalError;
            }
        }
    }

    private static async Task<ExitCode> RunAsync(
        CommandLine cli, Interaction interaction, CancellationToken cancellationToken)
    {
        // Commands receive a logger that discards everything, so nothing they log reaches the
        // console.
        ILogger logger = NullLogger.Instance;
        var resolver = new DeviceResolver(UsbPorts.Enumerator, interaction);
        // With no verb, a non-interactive run cannot show the menu, so it prints usage and exits
        // with 2.
        if (cli.Verb is Verb.None)
        {
            if (!interaction.IsInteractive)
            {
                CliAnsiConsole.Stderr.WriteLine(Usage);
                return ExitCode.Usage;
            }
            return await RunMenuAsync(cli, interaction, resolver, logger, cancellationToken).ConfigureAwait(false);
        }
        return await ExecuteAsync(
            cli.Verb, cli, interaction, resolver, logger, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Double-click use: a menu until the user exits.
    /// </summary>
    private static async Task<ExitCode> RunMenuAsync(
        CommandLine cli, Interaction interaction, DeviceResolver resolver,
        ILogger logger, CancellationToken cancellationToken)
    {
        // Holds the exit code of the most recent command and is returned on Exit; choosing Exit
        // first returns 0.
        var last = ExitCode.Success;
        while (true)
        {
            // The menu offers every command except help; Exit is last and ends the loop.
            var verb = interaction.Choose(
                "What would you like to do?",
                new[] { Verb.Update, Verb.ChangeRole, Verb.Info, Verb.Log, Verb.LogFollow, Verb.List, Verb.Exit },
                MenuLabel,
                "a command — run 'zalnelio help'");
            if (verb == Verb.Exit)
            {
                return last;
            }
            // Only CliFailure and SmpException are caught here; cancellation and any other
            // exception leave the loop and reach Main, ending the menu.
            try
            {
                last = await ExecuteAsync(
                    verb, cli, interaction, resolver, logger, cancellationToken, fromMenu: true).ConfigureAwait(false);
            }
            catch (CliFailure failure)
            {
                last = Report(failure);
            }
            catch (SmpException exception)
            {
                // A flash the device refused mid-way: report it and go back to the menu rather
                // than closing the console that explained it.
                CliAnsiConsole.Error(exception.Message);
                last = ExitCode.DeviceFailure;
            }
            // The pause follows success and failure alike, so the result stays on screen before
            // the menu redraws.
            interaction.Pause("Press any key to return to the main menu.");
        }
    }

    /// <summary>
    /// Dispatches one verb; the order of the checks decides how much each command needs, from no
    /// device, to a resolved device, to a full device description.
    /// </summary>
    private static async Task<ExitCode> ExecuteAsync(
        Verb verb, CommandLine cli, Interaction interaction, DeviceResolver resolver,
        ILogger logger, CancellationToken cancellationToken, bool fromMenu = false)
    {
        if (verb == Verb.List)
        {
            // Listing needs no single device, so it runs before any device is resolved.
            return ListCommand.Run(resolver, cli.Json);
        }

        // The same --device choice is used for every command, including each one picked from the
        // menu.
        var device = resolver.Resolve(cli.Device);
        if (verb == Verb.Log)
        {
            return await LogCommand.RunAsync(device, cli, interaction, fromMenu, resolver, cancellationToken)
                .ConfigureAwait(false);
        }
        if (verb == Verb.LogFollow)
        {
            return await LiveLogCommand.RunAsync(device, null, resolver, fromMenu, cancellationToken)
                .ConfigureAwait(false);
        }
        // The inspector is scoped by the model code option and is only built for info, update and
        // change-role.
        var inspector = new DeviceInspector(logger, cli.ModelCode);
        if (verb == Verb.Info)
        {
            return await InfoCommand.RunAsync(device, inspector, cli.Json, cancellationToken).ConfigureAwait(false);
        }

        // Everything past 'info' needs a description of the device.
        var description = await inspector.DescribeAsync(device, cancellationToken).ConfigureAwait(false);

        // 'update' and 'change-role' are separate verbs, not one command with a direction: which of
        // the two a person runs decides what the catalog may offer.
        var install = new InstallCommand(interaction, logger, new ProductionServerCatalog(null, logger), new ModelCodeCache());
        // The verb is passed through so the install command knows whether it is an update or a
        // role change.
        return await install
            .RunAsync(verb, device, description, cli, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes the failure and returns its exit code; <see cref="ExitCode.Success"/> prints it as an OK notice instead.</summary>
    private static ExitCode Report(CliFailure failure)
    {
        // A failure with code Success is printed as an OK notice; its message is escaped so square
        // brackets in it are not read as console markup.
        if (failure.Code == ExitCode.Success)
        {
            CliAnsiConsole.Info("[green]OK[/] " + Spectre.Console.Markup.Escape(failure.Message));
            return ExitCode.Success;
        }
        CliAnsiConsole.Error(failure.Message);
        // The hint line is printed only when the failure carries one.
        if (failure.Hint is not null)
        {
            CliAnsiConsole.Hint(failure.Hint);
        }
        return failure.Code;
    }

    /// <summary>
    /// Verbs not offered in the menu fall back to their enum name.
    /// </summary>
    private static string MenuLabel(Verb verb) => verb switch
    {
        Verb.Update => "Update firmware — keep this device what it is, bring it up to date",
        Verb.ChangeRole => "Change device role — make this device the other product",
        Verb.Info => "Show device details",
        Verb.Log => "Read the device log",
        Verb.LogFollow => "Watch the live log — beta images only",
        Verb.List => "List attached devices",
        Verb.Exit => "Exit",
        _ => verb.ToString(),
    };
}

/// <summary>The exit codes documented in the usage text.</summary>
internal enum ExitCode
{
    Success = 0,

    /// <summary>The device refused an operation.</summary>
    DeviceFailure = 1,

    Usage = 2,
    Environment = 3,

    /// <summary>Installed, but not confirmed with the device.</summary>
    Incomplete = 4,

    /// <summary>A defect in this tool; never expected from any one device.</summary>
    InternalError = 5,
}

internal enum Verb
{
    /// <summary>
    /// The default when no verb was parsed; RunAsync turns it into either the menu or the usage
    /// text.
    /// </summary>
    None = 0,
    List = 1,
    Info = 2,
    Update = 3,
    ChangeRole = 4,
    Log = 5,
    /// <summary>
    /// Stands for 'log --follow', kept as its own verb so the menu can offer it directly.
    /// </summary>
    LogFollow = 6,
    Help = 7,
    /// <summary>
    /// Exists only for the menu; the loop returns before it could be passed to ExecuteAsync.
    /// </summary>
    Exit = 8,
}
