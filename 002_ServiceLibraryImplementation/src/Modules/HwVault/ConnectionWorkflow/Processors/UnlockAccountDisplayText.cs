using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors
{
    /// <summary>
    /// Composes the display text of one account-selection row: the login, followed by as much
    /// of the record's name as fits the row.
    /// </summary>
    internal static class UnlockAccountDisplayText
    {
        /// <summary>
        /// Character budget of one row.
        /// </summary>
        public const int Budget = 40;

        private const string Separator = " — ";

        /// <summary>
        /// Narrowest acceptable name share after the login; with less room only the login is shown.
        /// </summary>
        private const int MinNameLength = 4;

        private const char Ellipsis = '…';

        public static string Compose(string? login, string? name)
        {
            string loginText = login?.Trim() ?? string.Empty;
            string nameText = name?.Trim() ?? string.Empty;

            // With no login the row is only the name, cut to the full 40-character budget.
            if (loginText.Length == 0) return Clamp(nameText, Budget);
            if (loginText.Length >= Budget) return Clamp(loginText, Budget);
            // A name equal to the login, ignoring case, would only repeat it, so the login is
            // shown alone.
            if (nameText.Length == 0 || nameText.Equals(loginText, StringComparison.OrdinalIgnoreCase)) return loginText;

            // For example, a 20-character login leaves 40 - 20 - 3 = 17 characters for the name; a
            // login of 34 or more leaves fewer than 4, and the name is dropped.
            int nameBudget = Budget - loginText.Length - Separator.Length;
            if (nameBudget < MinNameLength) return loginText;

            return loginText + Separator + Clamp(nameText, nameBudget);
        }

        private static string Clamp(string value, int maxLength)
        {
            // The cut keeps maxLength - 1 characters and adds one ellipsis, so the result is
            // exactly maxLength long; maxLength is always at least 4 here, so the length passed to
            // Substring never goes negative.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength - 1) + Ellipsis;
        }
    }
}
