/*
 * Builds and parses VSC names made of three fields joined by a fixed delimiter. ToString produces
 * the joined form and the string constructor splits it back. IsValvavanVscName is the check the
 * constructor uses, so a parse succeeds only when the split yields exactly three parts.
 */
using System;
using System.Text.RegularExpressions;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class VscName
    {
        /// <summary>
        /// Passed to Regex.Split as a pattern, not as a literal string, and written into ToString
        /// output literally.
        /// </summary>
        private static readonly string vscNameDelimiter = ".{hdz}.";

        public string UID { get; set; }
        public string PhoneName { get; set; }
        public string DomainUserName { get; set; }

        public VscName(string uid, string phoneName, string domainUserName)
        {
            UID = uid;
            PhoneName = phoneName;
            DomainUserName = domainUserName;
        }

        /// <summary>
        /// A null argument makes Regex.Split throw ArgumentNullException before the delimiter check
        /// can report anything.
        /// </summary>
        public VscName(string vscName)
        {
            if (!IsValvavanVscName(vscName))
                throw new ArgumentException("Vsc name has invalid delimiter.", nameof(vscName));

            var splittedVscName = Regex.Split(vscName, vscNameDelimiter);
            UID = splittedVscName[0];
            PhoneName = splittedVscName[1];
            DomainUserName = splittedVscName[2];
        }

        /// <summary>
        /// Two or four fields both fail. A field that itself contains the delimiter adds a part, so
        /// ToString output with such a field would not parse back.
        /// </summary>
        public static bool IsValvavanVscName(string vscName)
        {
            return Regex.Split(vscName, vscNameDelimiter).Length == 3;
        }

        /// <summary>
        /// The reverse of the string constructor: UID, phone name and user joined in that order.
        /// </summary>
        public override string ToString()
        {
            return $"{UID}{vscNameDelimiter}{PhoneName}{vscNameDelimiter}{DomainUserName}";
        }
    }
}
