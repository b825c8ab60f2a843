/*
 * Holds a fixed set of key-combination strings such as "^c" and reports whether a given
 * combination belongs to it, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace Outils_Excel___Zalteno.Fonctions
{
    internal static class ReservedShortcuts
    {
        private static readonly HashSet<string> _reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "^a", "^c", "^x", "^v", "^z", "^y", "^n", "^o", "^p", "^s",
            "^f", "^h", "^w", "^q", "^k", "^%v"
        };

        /// <summary>
        /// Null or empty input returns false without a lookup.
        /// </summary>
        public static bool IsReserved(string combinaison)
            => !string.IsNullOrEmpty(combinaison) && _reserved.Contains(combinaison);
    }
}
