/*
 * Case-insensitive comparison of trimmed strings in five modes, offered as a string extension.
 */
using System;

namespace Jalvaro
{
    public enum StringMatchType
    {
        Any,
        Begins,
        Ends,
        Contains,
        Matches
    }

    public static class StringExtensions
    {
        public static bool IsMatch(this string thisString, string value, StringMatchType matchType)
        {
            // Both strings are trimmed before the mode is checked, so neither may be null, even
            // for Any.
            string myString = thisString.Trim();
            string otherString = value.Trim();

            switch (matchType)
            {
                case StringMatchType.Begins:
                    // Ordinal and case-insensitive: " Foo " begins with "fo".
                    if (myString.StartsWith(otherString, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    break;
                case StringMatchType.Ends:
                    if (myString.EndsWith(otherString, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    break;
                case StringMatchType.Matches:
                    // Matches compares the whole trimmed strings.
                    if (myString.Equals(otherString, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    break;
                case StringMatchType.Contains:
                    // An empty or all-space value trims to "", which IndexOf finds at 0, so it
                    // counts as contained; Begins and Ends accept it too.
                    if (-1 != myString.IndexOf(otherString, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    break;
                default:
                    return true; // Any always matches.
            }

            return false;
        }
    }
}
