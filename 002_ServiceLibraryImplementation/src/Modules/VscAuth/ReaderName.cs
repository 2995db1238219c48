/*
 * Builds a virtual smart card reader name by appending the last character of a VSC instance id,
 * which must be a digit, to a fixed prefix. Only that one character is used, so an id ending in
 * "12" gives the name ending in "2".
 */
using System;
using System.Linq;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class ReaderName
    {
        private const string NAME_PREFIX = "Microsoft Virtual Smart Card ";

        public static string FromVscInstanceId(string vscInstanceId)
        {
            // Both null and empty ids throw ArgumentNullException.
            if (string.IsNullOrEmpty(vscInstanceId))
                throw new ArgumentNullException(nameof(vscInstanceId));

            char last = vscInstanceId.Last();
            if (!char.IsDigit(last))
            {
                throw new ArgumentException(nameof(last));
            }

            return $"{NAME_PREFIX}{last}";
        }
    }
}
