using System;

namespace SolriRio.Common.Utils
{
    /// <summary>
    /// Provides utility methods for working with Windows usernames.
    /// </summary>
    public static class WindowsUsernameHelper
    {
        /// <summary>
        /// Legacy: normalizes the provided login into an uppercase string in form DOMAIN\username, replacing .\
        /// or @\ prefixes.
        /// </summary>
        /// <param name="login">The login string to normalize.</param>
        /// <returns>The normalized login string, or the original value if the input was null, empty or whitespace.</returns>
        public static string Normalize(string login)
        {
            if (string.IsNullOrWhiteSpace(login))
                return login;

            login = login.Trim();

            // Both backslash and forward slash forms are accepted for the local-machine and
            // Microsoft account prefixes. For example, ".\bob" on host PC1 becomes "PC1\BOB".
            if (login.StartsWith(@".\", StringComparison.Ordinal) || login.StartsWith("./", StringComparison.Ordinal))
            {
                login = Environment.MachineName + "\\" + login.Substring(2);
            }
            else if (login.StartsWith(@"@\", StringComparison.Ordinal) || login.StartsWith("@/", StringComparison.Ordinal))
            {
                login = @"MicrosoftAccount\" + login.Substring(2);
            }

            // Uppercasing uses the invariant culture, so results compare consistently across
            // locales.
            return login.ToUpperInvariant();
        }

        /// <summary>
        /// Combines domain name and username into a Windows login string.
        /// </summary>
        /// <param name="domain">Domain (empty string for a local account or local machine name).</param>
        /// <param name="userName">Username without domain.</param>
        public static string GetLoginFromDomainAndUser(string domain, string userName)
        {
            // Returns null, not the input, for a blank user name.
            if (string.IsNullOrWhiteSpace(userName))
                return null;

            userName = userName.Trim();

            // A name that already carries a domain or UPN form is returned trimmed but unchanged,
            // ignoring domain.
            if (userName.Contains('\\', StringComparison.Ordinal) || userName.Contains('@', StringComparison.Ordinal))
                return userName;

            // A blank domain or "." marks a local account, so the bare user name is returned.
            if (string.IsNullOrWhiteSpace(domain) || domain == ".")
            {
                return userName;
            }

            return domain.Trim() + "\\" + userName;
        }
    }
}
