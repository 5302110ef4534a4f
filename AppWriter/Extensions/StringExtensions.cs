using System;
using System.Linq;

namespace AppWriter.Extensions
{
    public static class StringExtensions
    {

        /// <summary>
        /// Add a way for a string to report how many of its leading characters match another string.
        /// </summary>
        public static int CharsMatch(this string s, string value)
        {

            int limit = Math.Min(s.Length, value.Length);

            for (int i = 0; i < limit; i++)
            {
                if (s[i] != value[i])
                    return i;
            }

            // All compared characters matched, so "abc" against "abcd" gives 3.
            return limit;
        }

        public static string FirstCharToUpper(this string s)
        {

            // Null or empty input comes back unchanged.
            if (String.IsNullOrEmpty(s))
                return s;

            // Return char and concat substring.
            return s.First().ToString().ToUpper() + s.Substring(1);
        }

        /// <summary>
        /// Gets chars from left of string s.
        /// </summary>
        public static string Left(this string s, int chars)
        {

            // A count past the end returns the whole string, as "ab".Left(5) gives "ab".
            return s.Substring(0, Math.Min(chars, s.Length));
        }

        /// <summary>
        /// Gets chars from right of string s.
        /// </summary>
        public static string Right(this string s, int chars)
        {

            // Clamping lets chars exceed the length, so "abc".Right(5) starts at 0 and returns
            // "abc"; chars must not be negative.
            int startIndex = Math.Max(0, s.Length - chars);
            int length = Math.Min(s.Length, chars);
            return s.Substring(startIndex, length);
        }
    }
}
