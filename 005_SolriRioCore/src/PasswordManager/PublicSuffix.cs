using System;
using System.IO;
using SolriRio.Core.PasswordManager.SuffixTrie;

namespace SolriRio.Core.PasswordManager
{
    /// <summary>
    /// The public suffix of a host name, by the rules of the public suffix list shipped with the
    /// program (Resources/Data/public_suffix_list.dat): the longest matching rule, a wildcard rule
    /// ("*.ck") matching any one label, an exception rule ("!www.ck") winning over both, and the
    /// host's last label when no rule matches.
    /// </summary>
    sealed class PublicSuffix : IPublicSuffix
    {
        public static readonly string ListPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Data", "public_suffix_list.dat");

        private readonly ITrie _rules = new Trie();

        public PublicSuffix(string listPath)
        {
            foreach (string line in File.ReadLines(listPath))
            {
                // A rule is the first word of a line; "//" starts a comment.
                string rule = line.Trim().Split(' ', '\t')[0];
                if (rule.Length > 0 && !rule.StartsWith("//", StringComparison.Ordinal))
                    _rules.AddWord(rule.ToLowerInvariant());
            }
        }

        /// <summary>The public suffix of the host; empty for an empty host.</summary>
        public string GetTLD(string hostname)
        {
            string[] labels = hostname.Trim('.').ToLowerInvariant().Split('.');
            if (labels.Length == 0 || labels[0].Length == 0) return string.Empty;

            // From the longest candidate down, the first rule that matches is the longest one.
            for (int start = 0; start < labels.Length; start++)
            {
                string candidate = string.Join('.', labels, start, labels.Length - start);
                if (_rules.HasWord("!" + candidate))
                    return string.Join('.', labels, start + 1, labels.Length - start - 1);
                if (_rules.HasWord(candidate))
                    return candidate;
                if (start + 1 < labels.Length && _rules.HasWord("*." + string.Join('.', labels, start + 1, labels.Length - start - 1)))
                    return candidate;
            }
            return labels[^1];
        }
    }
}
