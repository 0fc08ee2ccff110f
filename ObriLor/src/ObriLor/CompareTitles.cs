using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DralaFen.SimpleDlna.Utilities;

namespace ObriLor
{
    /// <summary>
    /// Orders titles naturally and ignoring case: "Part 2" comes before "part 10".
    /// </summary>
    class CompareTitles : IComparer
    {
        // Runs of up to 19 digits fit a UInt64; longer ones are split.
        private static readonly Regex digits = new Regex("([0-9]{1,19})");

        private static List<BaseSortPart> Split(object title)
        {
            return digits.Split(Convert.ToString(title) ?? string.Empty)
                .Where(s => s.Length > 0)
                .Select(s => s[0] >= '0' && s[0] <= '9' ? (BaseSortPart)new NumericSortPart(s) : new StringSortPart(s, StringComparer.CurrentCultureIgnoreCase))
                .ToList();
        }

        public int Compare(object x, object y)
        {
            List<BaseSortPart> a = Split(x);
            List<BaseSortPart> b = Split(y);
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
            {
                int c = a[i].CompareTo(b[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
