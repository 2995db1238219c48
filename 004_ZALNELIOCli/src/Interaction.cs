using Spectre.Console;

namespace ZALNELIO.Cli;

/// <summary>
/// Prompting, for a terminal only.
///
/// Kept in one place rather than reached through Spectre directly, because a prompt is the one
/// place the same flow answers differently: asking a person, or refusing and saying which flag
/// answers. A script passes the flag and never needs a console.
/// </summary>
internal sealed class Interaction
{
    private Interaction(bool interactive) => IsInteractive = interactive;

    /// <summary>Whether a person is there to answer. False under --json, --no-interactive and redirection.</summary>
    public bool IsInteractive { get; }

    /// <summary>
    /// Any one of --json, --no-interactive or redirected input turns prompting off, whatever the
    /// terminal can do.
    /// </summary>
    public static Interaction Decide(CommandLine cli)
    {
        // Prompts are drawn on standard error (CliAnsiConsole), but their answers are read from
        // standard input — so a redirected stdin means there is no one to ask.
        if (cli.Json || cli.NoInteractive || Console.IsInputRedirected) return new(false);
        // Otherwise Spectre's view of standard error decides, since that is where prompts are
        // drawn.
        return new(CliAnsiConsole.Stderr.Profile.Capabilities.Interactive);
    }

    /// <summary>
    /// Pick one, or give the deciding choice back.
    ///
    /// <paramref name="flagHint"/> is the option that answers the prompt instead, named when the
    /// session cannot ask.
    /// </summary>
    public T Choose<T>(string title, IReadOnlyList<T> choices, Func<T, string> describe, string flagHint)
        => Choose(title, choices, describe, flagHint, hasInitial: false, initial: default!);

    /// <summary>As above, with the cursor starting on <paramref name="initial"/> where the choices contain it.</summary>
    public T Choose<T>(string title, IReadOnlyList<T> choices, Func<T, string> describe, string flagHint,
        T initial)
        => Choose(title, choices, describe, flagHint, hasInitial: true, initial);

    private T Choose<T>(string title, IReadOnlyList<T> choices, Func<T, string> describe, string flagHint,
        bool hasInitial, T initial)
    {
        // The count checks come before the interactivity check, so a single candidate is returned
        // even where no prompt can be shown.
        if (choices.Count == 0)
            throw new CliFailure(ExitCode.Environment, title + " — but there is nothing to choose from.");
        if (choices.Count == 1)
            return choices[0];
        // The refusal lists every candidate through describe, so a script's log shows what
        // --device could have named.
        if (!IsInteractive)
            throw new CliFailure(ExitCode.Usage, title + " — and this session cannot ask.",
                hint: $"Say which with {flagHint}. Candidates: {string.Join(", ", choices.Select(describe))}");

        var prompt = new SelectionPrompt<T>()
            .Title(Markup.Escape(title))
            .UseConverter(c => Markup.Escape(describe(c)))
            .PageSize(10)
            .AddChoices(choices);
        // The cursor starts on the initial value only when it is one of the candidates.
        if (hasInitial && choices.Contains(initial))
            prompt.DefaultValue(initial);
        return CliAnsiConsole.Stderr.Prompt(prompt);
    }

    /// <summary>
    /// A free-text answer, empty meaning the default.
    ///
    /// <paramref name="check"/> runs on every candidate answer and returns null when it is
    /// acceptable, or the message to show otherwise.
    /// </summary>
    public string Ask(string question, string? defaultValue, string flagHint, Func<string, string?>? check = null)
    {
        if (!IsInteractive)
            throw new CliFailure(ExitCode.Usage, question + " — and this session cannot ask.",
                hint: "Say which with " + flagHint + ".");

        var prompt = new TextPrompt<string>(Markup.Escape(question));
        if (defaultValue is not null)
            prompt.DefaultValue(defaultValue);
        if (check is not null)
        {
            // The check sees the cleaned answer, the same string the caller gets back, so a quoted
            // path is judged without its quotes.
            prompt.Validate(answer =>
            {
                string? message = check(Interaction.CleanAnswer(answer));
                return message is null ? ValidationResult.Success() : ValidationResult.Error("[red]" + Markup.Escape(message) + "[/]");
            });
        }
        // An empty answer turns into defaultValue inside the prompt before cleaning; with no
        // default, Spectre keeps asking.
        return CleanAnswer(CliAnsiConsole.Stderr.Prompt(prompt));
    }

    /// <summary>
    /// What was typed, without surrounding whitespace or double quotes.
    /// </summary>
    private static string CleanAnswer(string answer)
        => answer.Trim().Trim('"').Trim();

    /// <summary>A yes/no question, defaulting to No.</summary>
    public bool Agree(string question, string flagHint)
    {
        if (!IsInteractive)
            throw new CliFailure(ExitCode.Usage, question + " — and this session cannot ask.",
                hint: "Say which with " + flagHint + ".");
        // Defaults to No, so pressing Enter never agrees.
        return CliAnsiConsole.Stderr.Confirm(Markup.Escape(question), defaultValue: false);
    }

    /// <summary>
    /// Confirm a write that may cost the device's data, refusing where there is no one to ask.
    ///
    /// <paramref name="alreadyAnswered"/> is the caller's <c>--yes</c>: confirming twice would be
    /// a second question asked of a flag the person has already passed.
    /// </summary>
    public void Confirm(string question, bool alreadyAnswered, string flagHint)
    {
        // --yes is checked first, so a pre-answered confirmation passes even in a session that
        // cannot ask.
        if (alreadyAnswered)
            return;
        if (!IsInteractive)
            throw new CliFailure(ExitCode.Usage, question + " — and this session cannot ask.",
                hint: "Confirm with " + flagHint + ".");
        // Declining is reported as a usage failure, so the run ends with exit code 2 rather than
        // going on.
        if (!CliAnsiConsole.Stderr.Confirm(Markup.Escape(question), defaultValue: false))
            throw new CliFailure(ExitCode.Usage, "Cancelled.");
    }

    /// <summary>
    /// Hold a result on screen until a key is read, where one is there to hold on.
    ///
    /// Not a prompt: nothing is being asked, so it does not belong beside the cursor. A menu redraws
    /// from the top on every pass, which would otherwise blank the result the moment it was shown.
    /// </summary>
    public void Pause(string message = "Press any key to return to the main menu.")
    {
        if (!IsInteractive)
            return;
        CliAnsiConsole.Stderr.WriteLine();
        CliAnsiConsole.Hint(message);
        // ReadKey throws InvalidOperationException when no console stands behind the streams; the
        // pause is then skipped.
        try { Console.ReadKey(intercept: true); }
        catch (InvalidOperationException) { /* no console behind the streams */ }
    }
}
