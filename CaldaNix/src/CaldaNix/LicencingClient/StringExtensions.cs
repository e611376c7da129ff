/*
 * Adds a string Contains overload taking a StringComparison, built on IndexOf.
 */
using System;

namespace CaldaNix.LicencingClient
{
    public static class StringExtensions
    {
        public static bool Contains(this string original, string value, StringComparison comparisonType) => original.IndexOf(value, 0, comparisonType) > -1;
    }
}
