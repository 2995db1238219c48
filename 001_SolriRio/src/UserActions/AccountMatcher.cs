using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Helpers;
using Valvavan.ARM;

namespace SolriRio.UserActions;

public sealed class AccountMatcher : IAccountMatcher
{
    /// <summary>
    /// One match per account, through its most specific binding, ordered from the most to the least
    /// specific precision. A URL binding matches the foreground's address on the same host or on a
    /// parent domain of it; an app binding matches the program's description or process name, case
    /// ignored. The '@'/'#' prefix of a binding is kept in the match for the login formatter.
    /// </summary>
    public IReadOnlyList<AccountMatch> SelectMatching(AppInfo foreground, IReadOnlyList<AccountRecord> all)
    {
        string? host = UrlNormalizer.NormalizeUrl(foreground.Domain);
        var matches = new List<AccountMatch>();

        foreach (var account in all)
        {
            AccountMatch? best = null;
            foreach (string binding in AccountUtility.Split(account.Urls))
            {
                if (UrlPrecision(host, binding) is { } precision && (best is null || precision < best.Precision))
                    best = new AccountMatch(account, binding, precision);
            }

            foreach (string binding in AccountUtility.Split(account.Apps))
            {
                if (AppPrecision(foreground, binding) is { } precision && (best is null || precision < best.Precision))
                    best = new AccountMatch(account, binding, precision);
            }

            if (best is not null)
                matches.Add(best);
        }

        // A stable sort: accounts of the same precision keep their stored order.
        return matches.OrderBy(m => m.Precision).ToList();
    }

    private static BindingMatchPrecision? UrlPrecision(string? host, string binding)
    {
        if (host is null || UrlNormalizer.NormalizeUrl(WithoutPrefix(binding)) is not { } bound)
            return null;

        if (host == bound)
            return BindingMatchPrecision.ExactDomain;

        return host.EndsWith("." + bound, StringComparison.Ordinal) ? BindingMatchPrecision.Subdomain : null;
    }

    private static BindingMatchPrecision? AppPrecision(AppInfo foreground, string binding)
    {
        string app = WithoutPrefix(binding);

        if (string.Equals(app, foreground.Description, StringComparison.OrdinalIgnoreCase))
            return BindingMatchPrecision.AppDescription;

        return string.Equals(app, foreground.ProcessName, StringComparison.OrdinalIgnoreCase)
            ? BindingMatchPrecision.ProcessName
            : null;
    }

    /// <summary>The binding without its '@' (e-mail login) or '#' (user name) prefix.</summary>
    private static string WithoutPrefix(string binding) =>
        binding.StartsWith('@') || binding.StartsWith('#') ? binding[1..] : binding;
}
