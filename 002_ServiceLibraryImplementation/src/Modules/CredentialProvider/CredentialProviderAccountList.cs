/*
 * Builds a text payload that offers up to 16 accounts for selection, and parses the single account
 * id sent back as the selection. The first line holds the prompt and placeholder separated by a
 * tab. Each kept account adds a line with its id and display text, separated by a tab. Tabs, line
 * feeds and carriage returns are replaced in free text, so they appear only as separators. Each
 * field is then cut to its limit. Items past the limit, or with an unusable id, are counted as
 * dropped instead of being written. TryParseSelection applies the same trimmed length rule to ids
 * that Compose does.
 */
namespace ServiceLibrary.Implementation.Modules.CredentialProvider
{
    internal sealed record AccountListItem(string AccountId, string DisplayText);

    internal sealed record AccountListPayload(string Payload, int ItemCount, int DroppedItemCount);

    internal static class CredentialProviderAccountList
    {
        //How many items the list takes, the rest are counted as dropped
        public const int MaxItems = 16;

        //Field lengths, longer text is cut
        public const int MaxPromptLength = 128;
        public const int MaxPlaceholderLength = 64;
        public const int MaxDisplayTextLength = 64;

        //An account id must be non-empty and no longer than this
        public const int MaxAccountIdLength = 32;

        private const char FieldSeparator = '\t';
        private const char LineSeparator = '\n';


        /// <summary>
        /// A null prompt or placeholder becomes an empty field; only a null list throws. For
        /// example, 20 valid items give ItemCount 16 and DroppedItemCount 4.
        /// </summary>
        public static AccountListPayload Compose(
            string promptText,
            string placeholderText,
            IReadOnlyList<AccountListItem> items)
        {
            ArgumentNullException.ThrowIfNull(items);

            var sb = new System.Text.StringBuilder();

            sb.Append(Clamp(Flatten(promptText), MaxPromptLength));
            sb.Append(FieldSeparator);
            sb.Append(Clamp(Flatten(placeholderText), MaxPlaceholderLength));

            int itemsKept = 0;
            int itemsDropped = 0;

            foreach (AccountListItem item in items)
            {
                // Once 16 items are kept, every later item is only counted, even a valid one, so
                // ItemCount plus DroppedItemCount always equals the number of items.
                if (itemsKept == MaxItems)
                {
                    itemsDropped++;
                    continue;
                }

                // A null id becomes empty and is dropped; a kept id is written in its trimmed
                // form.
                string accountId = item.AccountId?.Trim() ?? string.Empty;
                if (accountId.Length == 0 || accountId.Length > MaxAccountIdLength)
                {
                    //Echoed back as the selection - better it isn't offered at all
                    //than offered and impossible to map back
                    itemsDropped++;
                    continue;
                }

                // Each item starts with a line feed, so an empty list yields only the header line,
                // with no trailing separator.
                sb.Append(LineSeparator);
                sb.Append(accountId);
                sb.Append(FieldSeparator);
                sb.Append(Clamp(Flatten(item.DisplayText), MaxDisplayTextLength));

                itemsKept++;
            }

            return new AccountListPayload(sb.ToString(), itemsKept, itemsDropped);
        }


        public static bool TryParseSelection(string payload, out string accountId)
        {
            accountId = string.Empty;

            // A whitespace-only payload is rejected here, before trimming.
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            //Exactly one line, the account that was answered with
            if (payload.Contains(LineSeparator))
            {
                return false;
            }

            // Spaces or a trailing carriage return are removed here, so "abc \r" yields "abc".
            string candidate = payload.Trim();
            if (candidate.Length == 0 || candidate.Length > MaxAccountIdLength)
            {
                return false;
            }

            accountId = candidate;
            return true;
        }


        private static string Flatten(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Replace(FieldSeparator, ' ').Replace(LineSeparator, ' ').Replace('\r', ' ');
        }


        private static string Clamp(string value, int maxLength)
        {
            // The limit counts UTF-16 chars, so a 70-char display text keeps its first 64.
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }
    }
}
