/*
 * Adds a string Contains overload that takes a StringComparison, checks both arguments and reports
 * whether IndexOf finds the substring.
 */
using System;

namespace HWTCLib
{
    internal static class StringUtils
    {
        public static bool Contains(this string str, string substring, StringComparison comp)
        {
            if (substring == null)
                throw new ArgumentNullException("substring", "substring cannot be null.");
            if (!Enum.IsDefined(typeof(StringComparison), comp))
                throw new ArgumentException("comp is not a member of StringComparison", "comp");

            // An empty substring is found at index 0, so it always counts as contained.
            return str.IndexOf(substring, comp) >= 0;
        }
    }
}
