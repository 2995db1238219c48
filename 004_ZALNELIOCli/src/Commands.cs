using ZALNELIO.FwUpdate;

namespace ZALNELIO.Cli;

/// <summary>
/// What the person asked for. Parsed apart from acting so the arguments are testable and so a bad
/// one is refused before the device is touched or a catalog is read.
/// </summary>
internal sealed class CommandLine
{
    public Verb Verb { get; private init; }
    /// <summary>An attach-instance handle, or its 1-based number in the list.</summary>
    public string? Device { get; private init; }
    /// <summary>The file argument of a command.</summary>
    public string? File { get; private init; }
    /// <summary>Take the manifest's published-latest without asking.</summary>
    public bool Latest { get; private init; }
    /// <summary>Take this published version rather than the latest or a prompt's answer.</summary>
    public string? Version { get; private init; }
    /// <summary>The model code the catalog is scoped by.</summary>
    public string? ModelCode { get; private init; }
    /// <summary>Which firmware a local image file is, for an image that carries no metadata at all.</summary>
    public string? Variant { get; private init; }
    /// <summary>Where a <c>change-role</c> is going. Redundant while there are two variants.</summary>
    public string? To { get; private init; }
    /// <summary>Answer <c>change-role</c>'s confirmation in advance.</summary>
    public bool Yes { get; private init; }
    /// <summary>
    /// How many of the most recent records <c>log</c> shows; <c>null</c> the whole device log.
    /// </summary>
    public int? Last { get; private init; }
    /// <summary>Write the log here instead of standard output. Independent of Json.</summary>
    public string? Output { get; private init; }
    /// <summary>
    /// <c>log</c>: follow the device's live log port instead of reading the stored log.
    ///
    /// The live port exists on a beta image only.
    /// </summary>
    public bool Follow { get; private init; }
    /// <summary>One document on standard output. Never interactive.</summary>
    public bool Json { get; private init; }
    /// <summary>Forbid prompting even where the output is a person's terminal.</summary>
    public bool NoInteractive { get; private init; }

    /// <summary>Set when the arguments could not be read at all; the verb is <see cref="Verb.Help"/> then.</summary>
    public string? Error { get; private init; }

    /// <summary>
    /// Never throws on bad input: every refusal comes back as a Help verb with Error set, so the
    /// caller can print usage beside the message.
    /// </summary>
    public static CommandLine Parse(string[] args)
    {
        // No arguments at all is None, not Help, so the caller can tell an empty command line from
        // an explicit request for help.
        if (args.Length == 0)
            return new CommandLine { Verb = Verb.None };

        var verb = args[0].ToLowerInvariant() switch
        {
            "list" => Verb.List,
            "info" => Verb.Info,
            "update" => Verb.Update,
            "change-role" => Verb.ChangeRole,
            "log" => Verb.Log,
            "help" or "--help" or "-h" or "-?" => Verb.Help,
            _ => (Verb?)null
        };
        if (verb is null)
            return Fail($"'{args[0]}' is not a command. Run 'zalnelio help' to see the ones that are.");
        // Help returns before options are read, so anything after it is ignored rather than
        // refused.
        if (verb == Verb.Help)
            return new CommandLine { Verb = Verb.Help };
        int i = 1;

        // Values are pulled into locals rather than set as they are seen, because the record type
        // is init-only: `--last 5` is two tokens, and the second cannot be read until one is passed.
        string? device = null, file = null, version = null, model = null, variant = null, to = null, last = null, output = null;
        bool latest = false, yes = false, json = false, follow = false, noInteractive = false;

        // Options may come in any order and a later repeat of a valued option overwrites the
        // earlier one; only a second bare file is refused.
        for (; i < args.Length; i++)
        {
            string arg = args[i];
            // Any token starting with a dash is an option, so a file whose name begins with '-'
            // cannot be given bare.
            if (!arg.StartsWith('-'))
            {
                if (file is not null)
                    return Fail($"'{arg}' is a second file. This command takes at most one.");
                file = arg;
                continue;
            }

            // The name is lowercased, so --DEVICE works; the inline value keeps its case.
            var (name, inline) = SplitOption(arg);
            switch (name)
            {
                case "--device":
                    if (!TakeValue(args, ref i, inline, name, out device)) return MissingValue(name);
                    break;
                case "--version":
                    if (!TakeValue(args, ref i, inline, name, out version)) return MissingValue(name);
                    break;
                case "--model":
                    if (!TakeValue(args, ref i, inline, name, out model)) return MissingValue(name);
                    break;
                case "--variant":
                    if (!TakeValue(args, ref i, inline, name, out variant)) return MissingValue(name);
                    break;
                case "--to":
                    if (!TakeValue(args, ref i, inline, name, out to)) return MissingValue(name);
                    break;
                case "--last":
                    if (!TakeValue(args, ref i, inline, name, out last)) return MissingValue(name);
                    break;
                case "--output":
                    if (!TakeValue(args, ref i, inline, name, out output)) return MissingValue(name);
                    break;
                case "--latest":
                    latest = true;
                    break;
                case "--yes":
                    yes = true;
                    break;
                case "--json":
                    json = true;
                    break;
                case "--follow":
                    follow = true;
                    break;
                case "--no-interactive":
                    noInteractive = true;
                    break;
                default:
                    return Fail($"'{arg}' is not an option this command takes. Run 'zalnelio help'.");
            }
        }

        // The cross-option checks run after the loop so each refusal is the same whatever order
        // the options were typed in.
        if (latest && version is not null)
            return Fail("--latest and --version both choose a build. Give one or the other.");
        if (file is not null && (latest || version is not null))
            return Fail("A file and --latest/--version are two different sources for the same install. Give a file, or let the catalog choose.");
        if (variant is not null && NormaliseVariant(variant) is null)
            return Fail($"--variant takes {FirmwareVariantNames}, not '{variant}'.");
        if (to is not null && NormaliseVariant(to) is null)
            return Fail($"--to takes {FirmwareVariantNames}, not '{to}'.");
        if (to is not null && verb != Verb.ChangeRole)
            return Fail("--to only means something for 'change-role'.");
        // --last and --output are checked together, so the message names both even when only one
        // was given.
        if ((last is not null || output is not null) && verb != Verb.Log)
            return Fail("--last and --output only mean something for 'log'.");
        if (follow && verb != Verb.Log)
            return Fail("--follow only means something for 'log'.");
        if (follow && last is not null)
            return Fail("--follow shows what the device logs from now on, so it takes no --last. Use 'zalnelio log --last <n>' for the stored log.");
        if (follow && json)
            return Fail("--follow prints log lines as they arrive and has no --json form.");
        if (verb == Verb.Log && file is not null)
            return Fail($"'log' takes no file. To write the log to one, use --output {file}.");

        int? count = null;
        if (last is not null)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "+5", " 5" and "1,000"
            // are all refused; a value past int.MaxValue also fails TryParse and gets the same
            // message.
            if (!int.TryParse(last, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int n) || n < 1)
                return Fail($"--last takes a number of records, 1 or more, not '{last}'.");
            count = n;
        }

        // Variant and To are stored upper-cased, so "dongle" on the command line compares equal to
        // "DONGLE" later.
        return new CommandLine
        {
            Verb = verb.Value, Device = device, File = file,
            Latest = latest, Version = version, ModelCode = model, Variant = NormaliseVariant(variant), To = NormaliseVariant(to), Last = count, Output = output, Follow = follow,
            Yes = yes, Json = json, NoInteractive = noInteractive,
        };
    }

    /// <summary>What the --variant and --to refusals list. One source so a third spelling cannot drift in.</summary>
    private const string FirmwareVariantNames = "SECKEY or DONGLE";

    /// <summary>SECKEY, DONGLE — from whatever case the argument came in, or not a variant at all.</summary>
    private static string? NormaliseVariant(string? text) => text?.ToUpperInvariant() switch
    {
        "SECKEY" => "SECKEY",
        "DONGLE" => "DONGLE",
        _ => null,
    };

    /// <summary>`--device=AB12`, or `--device` with the value as the next token.</summary>
    private static (string Name, string? Inline) SplitOption(string arg)
    {
        // Only the first '=' splits, so "--output=a=b.txt" gives the value "a=b.txt".
        int equals = arg.IndexOf('=');
        return equals < 0
            ? (arg.ToLowerInvariant(), null)
            : (arg[..equals].ToLowerInvariant(), arg[(equals + 1)..]);
    }

    private static bool TakeValue(string[] args, ref int index, string? inline, string name, out string? value)
    {
        // An inline value is taken as written even if it starts with '-', but "--device=" with
        // nothing after it counts as missing.
        if (inline is not null)
        {
            value = inline;
            return inline.Length > 0;
        }
        // A following token that starts with '-' is taken as the next option, not the value, so
        // "--last -1" reports a missing value rather than a bad number.
        if (index + 1 < args.Length && !args[index + 1].StartsWith('-'))
        {
            value = args[++index];
            return true;
        }
        value = null;
        return false;
    }

    private static CommandLine MissingValue(string name) => Fail($"{name} needs a value.");

    private static CommandLine Fail(string error) => new() { Verb = Verb.Help, Error = error };

    public const string Usage = """
        zalnelio — USB-only command line for ZALNELIO devices.

        COMMANDS
          list                    every attached device, one row per device
          info                    everything a device will say over USB
          update [<file>]         bring a device up to date, as what it already is
          change-role [<file>]    make a device the other product
          log                     the device's stored log, oldest record first
          log --follow            the live log of a beta image, as it is written
          help                    this text

        The two install commands are separate on purpose. 'update' offers only firmware of the variant
        the device is already running and refuses anything else; 'change-role' offers only the other
        variant. Neither can do the other's job, so neither needs a flag to say which was meant.

        'log' reads the records the device keeps across resets: faults, unexpected resets, error lines,
        firmware-update and power events. It needs no PIN and changes nothing on the device. A boot
        boundary is marked before the first record of each boot; times are since that boot began.

        'log --follow' reads the live log port of a beta image, key or dongle: the same lines as RTT. It
        prints what the device's buffer holds, then each new line as it arrives, and picks the port up
        again after a reset. Esc or Ctrl+C stops it. A release image has no live log port.

        OPTIONS
          --device <handle|n>     which device, when more than one is attached
          --latest                take the newest published build without asking
          --version <v>           take this published version
          --model <code>          model code the catalog is scoped by (default ZALNELIO0)
          --variant <SECKEY|DONGLE>
                                  say which firmware a local image file is, when it carries no metadata
          --to <SECKEY|DONGLE>    target of a role change; redundant while there are two variants
          --yes                   answer the role-change confirmation
          --last <n>              'log': only the newest n records
          --output <file>         'log': write the log to a file instead of stdout; with --follow, as well
          --follow                'log': follow the live log port instead of reading the stored log
          --json                  machine-readable result on stdout
          --no-interactive        never prompt

        Every prompt has an option that answers it, so a script never needs a console and a person never
        needs the options.

        EXIT CODES
          0 success   1 the device refused   2 usage   3 environment   4 installed but unconfirmed
          5 a defect in this tool
        """;
}

/// <summary>
/// Chooses one attached device, or the only one there is.
///
/// Only ever asks <see cref="IUsbDeviceEnumerator"/>.
/// </summary>
internal sealed class DeviceResolver(IUsbDeviceEnumerator enumerator, Interaction interaction)
{
    private readonly IUsbDeviceEnumerator _enumerator = enumerator;
    private readonly Interaction _interaction = interaction;

    public IReadOnlyList<UsbDeviceInfo> All() => _enumerator.Enumerate();

    /// <exception cref="CliFailure">Nothing is attached, or the choice cannot be offered.</exception>
    public UsbDeviceInfo Resolve(string? selector)
    {
        var devices = All();
        if (devices.Count == 0)
            throw new CliFailure(ExitCode.Environment, "No ZALNELIO device is attached.",
                hint: "Connect the device's own USB cable — not a debug probe — and check it appears in Device Manager as two serial ports.");

        // A non-empty selector never falls through to the prompt: it matches or it fails.
        if (selector is { Length: > 0 })
        {
            // A handle names an attach instance.
            var byHandle = devices.FirstOrDefault(d => string.Equals(d.Handle, selector, StringComparison.OrdinalIgnoreCase));
            // A handle is tried before a list position, so a handle spelled like a number wins
            // over the row with that number.
            if (byHandle is not null)
                return byHandle;
            // A list position is the human's shorthand.
            if (int.TryParse(selector, out int n) && n >= 1 && n <= devices.Count)
                return devices[n - 1];
            throw new CliFailure(ExitCode.Usage, $"No attached device matches '{selector}'.",
                hint: $"Run 'zalnelio list' to see the {devices.Count} attached device(s) and the handle for each.");
        }

        // With exactly one device Choose returns it without asking, so a single attached device
        // needs no --device.
        return _interaction.Choose("More than one ZALNELIO device is attached — which one?", devices, Describe,
            flagHint: "--device <handle or list number>");
    }

    public static string Describe(UsbDeviceInfo device)
    {
        // Variant, ports, handle: what tells two devices apart before anyone types a serial number.
        string variant = device.Variant ?? "unknown firmware";
        // Ports are joined with '/', e.g. two interfaces on COM3 and COM4 give "COM3/COM4".
        string ports = string.Join("/", device.Interfaces.Select(i => i.PortName));
        return $"{variant} on {ports}  [{device.Handle}]";
    }
}

/// <summary>
/// Carries the exit code the run should end with, and an optional hint meant to be shown after the
/// message.
/// </summary>
internal sealed class CliFailure(
    ExitCode code,
    string message,
    string? hint = null) : Exception(message)
{
    public ExitCode Code { get; } = code;
    public string? Hint { get; } = hint;
}
