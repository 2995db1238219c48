using Spectre.Console;

namespace ZALNELIO.Cli;

/// <summary>
/// Consoles for what is said to a person at a terminal: titles, menus, prompts and hints.
///
/// Those are drawn on standard error, so that whatever is piped from standard output carries only
/// the program's results and none of its presentation.
/// </summary>
internal static class CliAnsiConsole
{
    /// <summary>
    /// Presentation goes here so piped standard output holds results only; every other member of
    /// this class writes through this console.
    /// </summary>
    public static IAnsiConsole Stderr { get; } = AnsiConsole.Create(new()
    {
        Out = new AnsiConsoleOutput(Console.Error),
    });

    /// <summary>
    /// Lazy so a run that prints nothing on standard output never builds a second console over it.
    /// </summary>
    private static readonly Lazy<IAnsiConsole> StdoutConsole = new(() => AnsiConsole.Create(new()
    {
        Out = new AnsiConsoleOutput(Console.Out),
    }));

    /// <summary>
    /// A console drawn on standard output, created on first use.
    /// </summary>
    public static IAnsiConsole Stdout => StdoutConsole.Value;

    public static void Info(string markup) => Stderr.MarkupLine(markup);

    /// <summary>
    /// The message is escaped because it may hold brackets from a path or device text, which markup
    /// would otherwise read as style tags or reject.
    /// </summary>
    public static void Error(string message) => Stderr.MarkupLine("[red]![/] " + Markup.Escape(message));

    /// <summary>
    /// An indented, dimmed line that suggests what to do next.
    /// </summary>
    public static void Hint(string message) => Stderr.MarkupLine("  [grey]" + Markup.Escape(message) + "[/]");
}
