/*
 * Multiply repeats text count times, so "ab" with 3 gives "ababab". The two extensions compare
 * ignoring case under the invariant culture, as LegacyCleaner does for its keys.
 */
using System;
using System.Linq;

namespace Dalvato.Go.Common.Helpers
{
    public static class StringHelper
    {
        public static string Multiply(string text, int count)
        {
            return string.Concat(Enumerable.Repeat(text, count));
        }

        public static bool EqualsInvariant(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool ContainsInvariant(this string text, string value)
        {
            return text.Contains(value, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
