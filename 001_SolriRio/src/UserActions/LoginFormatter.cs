using System;

namespace SolriRio.UserActions;

public sealed class LoginFormatter : ILoginFormatter
{
    public string Format(AccountMatch match)
    {
        string raw = match.Account.Login;
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        if (match.Binding.StartsWith('@'))
            return GetFormattedLogin(raw);

        if (match.Binding.StartsWith('#'))
            return GetUsernameFromDomainLogin(raw);

        return GetPureLogin(raw);
    }

    private static string GetPureLogin(string login)
    {
        var parts = SplitLogin(login);
        if (parts.Length == 2 && IsStrippablePrefix(parts[0]))
            return parts[1];

        return login;
    }

    private static string GetFormattedLogin(string login)
    {
        var parts = SplitLogin(login);
        if (parts.Length == 2)
        {
            // Example: "CORP\alice" becomes "alice@CORP", while "AzureAD\alice" and ".\alice" both
            // become "alice".
            return IsStrippablePrefix(parts[0])
                ? parts[1]
                : parts[1] + "@" + parts[0];
        }

        return login;
    }

    private static string GetUsernameFromDomainLogin(string login)
    {
        var parts = SplitLogin(login);
        if (parts.Length != 2)
            return login;

        return parts[1];
    }

    private static bool IsStrippablePrefix(string prefix)
        => prefix == "." || prefix == "@"
            || prefix.Equals("MicrosoftAccount", StringComparison.OrdinalIgnoreCase)
            || prefix.Equals("AzureAD", StringComparison.OrdinalIgnoreCase);

    private static string[] SplitLogin(string login)
    {
        var parts = login.Split('/');
        // A '/' split is used only when it gives exactly two parts. For example, "a/b/c" gives
        // three parts, so it falls back to a '\' split, which gives one part.
        return parts.Length == 2 ? parts : login.Split('\\');
    }
}
