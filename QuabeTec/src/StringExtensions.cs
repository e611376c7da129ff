/*
 * Adds a case-aware Contains, which is true when IndexOf finds the value.
 */
namespace QuabeTec
{
    public static class StringExtensions
    {
        public static bool Contains(this string original, string value, System.StringComparison comparisonType)
        {
            return original.IndexOf(value, 0, comparisonType) > -1;
        }
    }
}
