/*
 * Clamps a value from below: NoLessThan(3, 5) gives 5 and NoLessThan(7, 5) gives 7, for ints and
 * TimeSpans alike.
 */
using System;

namespace Dalvato.Go.Common.Helpers
{
    public static class Utilities
    {
        public static int NoLessThan(int value, int minimum)
        {
            return Math.Max(value, minimum);
        }

        public static TimeSpan NoLessThan(TimeSpan value, TimeSpan minimum)
        {
            return value < minimum ? minimum : value;
        }
    }
}
