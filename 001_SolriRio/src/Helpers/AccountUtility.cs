namespace SolriRio.Helpers;

/// <summary>
/// An account's apps and URLs are each kept as one string: the entries joined with ';'.
/// </summary>
public static class AccountUtility
{
    private const char Separator = ';';

    public static string JoinAppsOrUrls(IEnumerable<string> entries) =>
        string.Join(Separator, entries.Where(entry => !string.IsNullOrWhiteSpace(entry)));

    /// <summary>The entries of a joined string, trimmed, blanks dropped; none for null.</summary>
    public static IEnumerable<string> Split(string? joined) =>
        (joined ?? string.Empty).Split(Separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
