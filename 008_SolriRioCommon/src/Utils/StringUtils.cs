/*
 * Adds or drops a trailing suffix on a string passed by reference; a null string throws at
 * EndsWith.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SolriRio.Common.Utils
{
    public static class StringUtils
    {
        public static void EnsureTrailingChar(ref string str, string ch)
        {
            if (!str.EndsWith(ch))
            {
                str = str + ch;
            }
        }

        public static void EnsureNotTrailingChar(ref string str, string ch)
        {
            if (str.EndsWith(ch))
            {
                // Drops one character whatever ch's length: "path/" with "/" becomes "path".
                str = str.Remove(str.Length - 1, 1);
            }
        }
    }
}
