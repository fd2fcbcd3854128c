/*
 * Two extension helpers: RealRealPow is Math.Pow, and JoinIntoString is string.Join with the
 * separator moved second.
 */
using System;
using System.Collections.Generic;

namespace Extensions
{
    public static class ExprExtensions
    {
        public static double RealRealPow(this double a, double b) => Math.Pow(a, b);

        public static string JoinIntoString(this IEnumerable<string> parts, string separator) => string.Join(separator, parts);
    }
}
